using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MagiaRuniczna.WspolneSkrzynie
{
    /// <summary>Kto trzyma ekwipunek: skrzynia albo postać, z jej widokiem sieci.</summary>
    public abstract class InventoryOwner
    {
        public abstract ZNetView ZNetView { get; }
        public abstract Inventory Inventory { get; }

        /// <summary>The chest or the humanoid that holds this inventory, or null.</summary>
        public static InventoryOwner GetOwner(Inventory inventory)
        {
            if (inventory == null) return null;
            if (ContainerExtend.GetContainer(inventory, out ContainerInventoryOwner c)) return c;
            if (HumanoidExtend.GetHumanoid(inventory, out HumanoidInventoryOwner h)) return h;
            return null;
        }
    }

    public class ContainerInventoryOwner : InventoryOwner
    {
        public Container Container { get; }
        public ContainerInventoryOwner(Container container) { Container = container; }
        public override ZNetView ZNetView => P.Nview(Container);
        public override Inventory Inventory => Container.GetInventory();
    }

    /// <summary>Rygiel ekwipunku: sloty czekające na przedmiot z prośby nie mogą się zapełnić podniesieniem.</summary>
    public class InventoryBlock
    {
        private static readonly ConditionalWeakTable<Inventory, InventoryBlock> Blocks = new ConditionalWeakTable<Inventory, InventoryBlock>();
        private readonly Dictionary<int, int> _pending = new Dictionary<int, int>();

        public static InventoryBlock Get(Inventory inventory) => Blocks.GetValue(inventory, _ => new InventoryBlock());

        public void BlockSlot(int requestId) => _pending[requestId] = 1;
        public void ReleaseSlot(int requestId) => _pending.Remove(requestId);
        public bool IsAnySlotBlocked() => _pending.Count > 0;
    }
}
