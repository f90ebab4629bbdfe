/*
 * Keeps a weak-keyed table from a container's inventory to a ContainerInventoryOwner built from
 * that container. The entry is added in Awake and removed in OnDestroy, and GetContainer looks an
 * owner up. Because the keys are weak, the table does not keep inventories alive.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

// ReSharper disable CheckNamespace
namespace MagiaRuniczna.WspolneSkrzynie
{
    public class ContainerExtend : MonoBehaviour
    {
        private Inventory inventory = null!;

        private static readonly ConditionalWeakTable<Inventory, ContainerInventoryOwner> Containers = new();

        private void Awake()
        {
            if (!TryGetComponent(out Container container)) return;
            inventory = container.GetInventory();
            // Without an inventory nothing is registered, and OnDestroy then has nothing to
            // remove.
            if (inventory == null!) return;
            Containers.TryAdd(inventory, _ => new ContainerInventoryOwner(container));
        }

        private void OnDestroy()
        {
            if (inventory != null!) Containers.Remove(inventory);
        }

        public static bool GetContainer(Inventory inventory, out ContainerInventoryOwner container) =>
            Containers.TryGetValue(inventory, out container!);
    }
}
