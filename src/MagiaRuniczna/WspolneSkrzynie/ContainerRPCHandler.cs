/*
 * Runs each MUC_Request* request against the owner's own copy of the chest and routes an
 * ItemResponse back to the peer that asked. On that peer, InventoryHandler matches the response to
 * its pending request and puts any returned item into the right inventory. The response carries
 * the request's id, and ContainerHandler.Answered uses it to release the slots that
 * ContainerHandler blocked when it sent the request. A reply is sent even when the chest is
 * missing or not owned here, so the asker's slots do not stay blocked.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna.WspolneSkrzynie
{
    /// <summary>
    /// Strona właściciela skrzyni: wykonuje prośby MUC_Request* na swojej kopii skrzyni i odsyła
    /// odpowiedź proszącemu. Gdy skrzyni tu nie ma albo nie jest już nasza, odmawia.
    /// </summary>
    public static class ContainerRPCHandler
    {
        /// <summary>
        /// All five entry points share Handle and differ only in the name of the RPC the reply goes
        /// to.
        /// </summary>
        public static void RPC_RequestItemMove(long sender, ZDOID containerId, ZPackage package) => Handle(sender, containerId, package, "MUC_RequestItemMoveResponse");
        public static void RPC_RequestItemAdd(long sender, ZDOID containerId, ZPackage package) => Handle(sender, containerId, package, "MUC_RequestItemAddResponse");
        public static void RPC_RequestItemRemove(long sender, ZDOID containerId, ZPackage package) => Handle(sender, containerId, package, "MUC_RequestItemRemoveResponse");
        public static void RPC_RequestItemConsume(long sender, ZDOID containerId, ZPackage package) => Handle(sender, containerId, package, "MUC_RequestItemConsumeResponse");
        public static void RPC_RequestDrop(long sender, ZDOID containerId, ZPackage package) => Handle(sender, containerId, package, "MUC_RequestItemDropResponse");

        private static void Handle(long sender, ZDOID containerId, ZPackage package, string responseRpc)
        {
            // Reading the package sits outside the try, so a package that fails to read gets no
            // reply.
            ItemRequest request = ItemRequest.Read(package);
            // SourceID echoes the RequestID, which is the key the requester's Pending map uses to
            // find the request.
            var response = new ItemResponse { SourceID = request.RequestID };
            try
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(containerId) : null;
                Container container = go != null ? go.GetComponentInChildren<Container>() : null;
                ZNetView nview = container != null ? P.Nview(container) : null;
                // Only the owner changes the chest. Otherwise Apply is skipped, Amount and Success
                // stay unset, and the reply just releases the asker's slot.
                if (container != null && nview != null && nview.IsValid() && nview.IsOwner())
                    Apply(container, container.GetInventory(), request, response);
                // An Add that the chest did not take returns the item to the sender.
                if (request.Kind == RequestKind.Add && response.Amount < request.Amount && request.Item != null)
                {
                    // Returns the part the chest did not take. If 10 were sent and 7 taken, a
                    // stack of 3 goes back; if the chest was not found here, all 10 go back.
                    response.Item = request.Item.Clone();
                    response.Item.m_stack = request.Amount - response.Amount;
                }
            }
            catch (Exception e) { MagiaLog.Site("WspolneSkrzynie.Request", e); }
            // Sent after the try/catch, so an exception inside Apply still produces a reply.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, responseRpc, containerId, response.WriteToPackage());
        }

        private static void Apply(Container container, Inventory inv, ItemRequest r, ItemResponse response)
        {
            switch (r.Kind)
            {
                case RequestKind.Add:
                    if (r.Item == null) return;
                    ItemDrop.ItemData add = r.Item.Clone();
                    // The amount taken is the change in the total count by name, because AddItem
                    // may merge into existing stacks or take only part. For example, 5 before and
                    // 12 after records 7.
                    int before = inv.CountItems(add.m_shared.m_name);
                    inv.AddItem(add);
                    response.Amount = inv.CountItems(add.m_shared.m_name) - before;
                    response.Success = response.Amount > 0;
                    return;
                case RequestKind.Move:
                {
                    ItemDrop.ItemData it = inv.GetItemAt(r.From.x, r.From.y);
                    // Nothing moves when the source slot is empty or the destination is occupied;
                    // the reply then reports no success.
                    if (it == null || inv.GetItemAt(r.To.x, r.To.y) != null) return;
                    it.m_gridPos = r.To;
                    response.Amount = it.m_stack; response.Success = true;
                    return;
                }
                case RequestKind.Remove:
                case RequestKind.Drop:
                {
                    ItemDrop.ItemData it = inv.GetItemAt(r.From.x, r.From.y);
                    // The name check rejects a slot whose contents changed after the request was
                    // made.
                    if (it == null || it.m_shared.m_name != r.Name) return;
                    // Takes no more than the stack holds: asking for 20 from a stack of 8 takes 8.
                    int take = Mathf.Min(r.Amount, it.m_stack);
                    if (take <= 0) return;
                    ItemDrop.ItemData taken = it.Clone();
                    taken.m_stack = take;
                    inv.RemoveItem(it, take);
                    response.Amount = take; response.Success = true;
                    // Remove sends the taken part back in the reply. Drop spawns it just above the
                    // chest, so nothing returns to the asker.
                    if (r.Kind == RequestKind.Remove) response.Item = taken;
                    else ItemDrop.DropItem(taken, take, container.transform.position + Vector3.up, Quaternion.identity);
                    return;
                }
                case RequestKind.Consume:
                {
                    // Consume works by name across all stacks in the chest, not on one slot.
                    int have = inv.CountItems(r.Name);
                    int take = Mathf.Min(r.Amount, have);
                    if (take <= 0) return;
                    inv.RemoveItem(r.Name, take);
                    response.Amount = take; response.Success = true;
                    return;
                }
            }
        }
    }

    /// <summary>Strona proszącego: odbiera odpowiedź właściciela i kładzie przedmiot tam, gdzie ma trafić.</summary>
    public static class InventoryHandler
    {
        public static void RPC_RequestItemMoveResponse(long sender, ZDOID containerId, ZPackage package) => Receive(package);
        public static void RPC_RequestItemAddResponse(long sender, ZDOID containerId, ZPackage package) => Receive(package);
        public static void RPC_RequestItemRemoveResponse(long sender, ZDOID containerId, ZPackage package) => Receive(package);
        public static void RPC_RequestItemConsumeResponse(long sender, ZDOID containerId, ZPackage package) => Receive(package);
        public static void RPC_RequestDropResponse(long sender, ZDOID containerId, ZPackage package) => Receive(package);

        private static void Receive(ZPackage package)
        {
            ItemResponse response = ItemResponse.Read(package);
            // Answered releases the blocked slots first; an unknown or already-answered id returns
            // null and the reply is ignored.
            ItemRequest request = ContainerHandler.Answered(response.SourceID);
            if (request == null || response.Item == null) return;
            // A removed item comes into the target; an Add the chest did not take goes back to its source.
            Inventory into = request.Kind == RequestKind.Add ? request.SourceInventory : request.TargetInventory;
            if (into == null) return;
            // The requested position is used only for Remove when it is free; an x of -1 lets
            // AddItem pick a place.
            if (request.Kind == RequestKind.Remove && request.To.x >= 0 && into.GetItemAt(request.To.x, request.To.y) == null)
                response.Item.m_gridPos = request.To;
            // If the inventory has no room, the item is dropped above the local player.
            if (!into.AddItem(response.Item))
            {
                Player p = Player.m_localPlayer;
                if (p != null) ItemDrop.DropItem(response.Item, response.Item.m_stack, p.transform.position + Vector3.up, Quaternion.identity);
            }
        }
    }
}
