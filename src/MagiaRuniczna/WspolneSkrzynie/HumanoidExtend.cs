/*
 * Links each of a humanoid's inventories to a HumanoidInventoryOwner, so code that holds only an
 * Inventory can find the humanoid and its network view through GetHumanoid. HumanoidExtend
 * registers on both Awake and Start, which covers the case where GetInventory still returned null
 * at Awake. Compatibility.GetInventories supplies every inventory to register, and OnDestroy
 * removes them all. The ConditionalWeakTable does not keep an inventory alive.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MagiaRuniczna.WspolneSkrzynie
{
    public class HumanoidExtend : MonoBehaviour
    {
        private Inventory inventory;
        private static readonly ConditionalWeakTable<Inventory, HumanoidInventoryOwner> Humanoids = new ConditionalWeakTable<Inventory, HumanoidInventoryOwner>();

        private void Awake()
        {
            UpdateInventory();
        }

        private void Start()
        {
            UpdateInventory();
        }

        private void UpdateInventory()
        {
            Humanoid humanoid = null;
            if (!TryGetComponent(out humanoid)) return;
            inventory = humanoid.GetInventory();
            if (inventory == null) return;
            foreach (var inv in Compatibility.GetInventories(inventory))
                ConditionalWeakTableExtension.TryAdd(Humanoids, inv, i => new HumanoidInventoryOwner(humanoid, i));
        }

        private void OnDestroy()
        {
            if (inventory == null) return;
            foreach (var inv in Compatibility.GetInventories(inventory))
                Humanoids.Remove(inv);
        }

        /// <summary>
        /// Returns false for an inventory that no HumanoidExtend has registered.
        /// </summary>
        public static bool GetHumanoid(Inventory inventory, out HumanoidInventoryOwner humanoid)
        {
            return Humanoids.TryGetValue(inventory, out humanoid);
        }
    }

    public class HumanoidInventoryOwner : InventoryOwner
    {
        private readonly Inventory inventory;

        public Humanoid Humanoid { get; }

        public HumanoidInventoryOwner(Humanoid humanoid, Inventory inventory)
        {
            Humanoid = humanoid;
            this.inventory = inventory;
        }

        public override ZNetView ZNetView => P.Nview(Humanoid);
        public override Inventory Inventory => inventory;
    }
}
