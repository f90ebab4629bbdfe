using System.Collections.Generic;
using MagiaRuniczna.WspolneSkrzynie.Patches;
using UnityEngine;

namespace MagiaRuniczna.WspolneSkrzynie
{
    /// <summary>Strona proszącego: składa prośbę do właściciela skrzyni i pamięta, dokąd ma wrócić przedmiot.</summary>
    public static class ContainerHandler
    {
        private static int s_nextId;
        /// <summary>Prośby w drodze: id → ekwipunek, do którego wraca przedmiot albo reszta.</summary>
        internal static readonly Dictionary<int, ItemRequest> Pending = new Dictionary<int, ItemRequest>();

        /// <summary>
        /// Asks the chest's owner to take amount of item out of the chest into target (at pos, or
        /// anywhere for (-1,-1)). The item arrives with the response; until then the target keeps a
        /// slot blocked. switchItem is not supported and must be null.
        /// </summary>
        public static void RemoveItemFromChest(Container container, ItemDrop.ItemData item, Inventory target, Vector2i pos, ZDOID sender, int amount, ItemDrop.ItemData switchItem)
        {
            Send(container, new ItemRequest
            {
                Kind = RequestKind.Remove, From = item.m_gridPos, To = pos, Amount = amount, Name = item.m_shared.m_name,
                Sender = sender, SourceInventory = container.GetInventory(), TargetInventory = target,
            }, "MUC_RequestItemRemove");
        }

        /// <summary>
        /// Moves amount of item from the player's inventory into the chest at pos: the item leaves
        /// the player's inventory now and the owner answers how much it took; the rest comes back.
        /// </summary>
        internal static void AddItemToChest(Container container, ItemDrop.ItemData item, Inventory from, Vector2i pos, ZDOID sender, int amount)
        {
            amount = Mathf.Clamp(amount, 1, item.m_stack);
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            from.RemoveItem(item, amount);
            Send(container, new ItemRequest
            {
                Kind = RequestKind.Add, To = pos, Amount = amount, Name = item.m_shared.m_name, Sender = sender, Item = part,
                SourceInventory = from, TargetInventory = container.GetInventory(),
            }, "MUC_RequestItemAdd");
        }

        private static void Send(Container container, ItemRequest request, string rpc)
        {
            request.RequestID = ++s_nextId;
            Pending[request.RequestID] = request;
            Inventory waiting = request.Kind == RequestKind.Add ? request.SourceInventory : request.TargetInventory;
            if (waiting != null) InventoryBlock.Get(waiting).BlockSlot(request.RequestID);
            GamePatches.InvokeRPC(P.Nview(container), rpc, request);
        }

        /// <summary>The request that this response answers, taken off the pending list, with its slot released.</summary>
        internal static ItemRequest Answered(int requestId)
        {
            if (!Pending.TryGetValue(requestId, out ItemRequest r)) return null;
            Pending.Remove(requestId);
            if (r.SourceInventory != null) InventoryBlock.Get(r.SourceInventory).ReleaseSlot(requestId);
            if (r.TargetInventory != null) InventoryBlock.Get(r.TargetInventory).ReleaseSlot(requestId);
            return r;
        }
    }
}
