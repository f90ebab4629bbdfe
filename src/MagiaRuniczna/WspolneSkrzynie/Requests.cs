/*
 * Turns item-move requests and their replies into ZPackage buffers and back, so they can travel
 * between a player and a chest owner. ItemRequest and ItemResponse each write their plain fields
 * in a fixed order and then hand the carried item to ItemPackage. Each Read must consume the
 * fields in exactly the order the matching WriteToPackage wrote them, because a ZPackage carries
 * no field names. ItemPackage writes a presence flag first, so a missing item costs a single bool
 * on the wire.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna.WspolneSkrzynie
{
    /// <summary>Jaki ruch przedmiotu niesie prośba MUC_Request*.</summary>
    public enum RequestKind { Move, Add, Remove, Consume, Drop }

    /// <summary>
    /// Prośba do właściciela skrzyni: skąd (pole w skrzyni albo przedmiot z prośby), dokąd, ile,
    /// i kto prosi. Przy Add niesie sam przedmiot, bo proszący wyjął go już ze swojego plecaka.
    /// </summary>
    public class ItemRequest : IRequest
    {
        public int RequestID { get; set; }
        public RequestKind Kind;
        public Vector2i From;
        public Vector2i To;
        public int Amount;
        public string Name = "";
        public ZDOID Sender;
        public ItemDrop.ItemData Item;
        public Inventory SourceInventory { get; set; }
        public Inventory TargetInventory { get; set; }

        public ZPackage WriteToPackage()
        {
            var p = new ZPackage();
            // The order of these writes is the wire format: Read below reads the same sequence, so
            // a field added or moved here must be added or moved there too.
            p.Write(RequestID); p.Write((int)Kind);
            p.Write(From.x); p.Write(From.y); p.Write(To.x); p.Write(To.y);
            // A null Name goes out as an empty string, so the reader always gets a string back.
            p.Write(Amount); p.Write(Name ?? ""); p.Write(Sender);
            ItemPackage.Write(p, Item);
            return p;
        }

        public static ItemRequest Read(ZPackage p)
        {
            // Object initializers run in text order, so RequestID is read before Kind, as written.
            var r = new ItemRequest { RequestID = p.ReadInt(), Kind = (RequestKind)p.ReadInt() };
            // Constructor arguments are evaluated left to right, so x is read before y, as
            // written.
            r.From = new Vector2i(p.ReadInt(), p.ReadInt());
            r.To = new Vector2i(p.ReadInt(), p.ReadInt());
            r.Amount = p.ReadInt(); r.Name = p.ReadString(); r.Sender = p.ReadZDOID();
            r.Item = ItemPackage.Read(p);
            return r;
        }
    }

    /// <summary>Odpowiedź właściciela: czy się udało, ile przeszło, i przedmiot wyjęty ze skrzyni.</summary>
    public class ItemResponse : IResponse
    {
        public int SourceID { get; set; }
        public bool Success { get; set; }
        public int Amount { get; set; }
        public ItemDrop.ItemData Item;

        public ZPackage WriteToPackage()
        {
            var p = new ZPackage();
            p.Write(SourceID); p.Write(Success); p.Write(Amount);
            ItemPackage.Write(p, Item);
            return p;
        }

        public static ItemResponse Read(ZPackage p)
        {
            var r = new ItemResponse { SourceID = p.ReadInt(), Success = p.ReadBool(), Amount = p.ReadInt() };
            r.Item = ItemPackage.Read(p);
            return r;
        }
    }

    /// <summary>Przedmiot w paczce: prefab, stos, jakość, wariant, wytrzymałość, twórca, poziom świata i dane własne.</summary>
    internal static class ItemPackage
    {
        internal static void Write(ZPackage p, ItemDrop.ItemData item)
        {
            // The flag is true only when both the item and its drop prefab exist. The receiver
            // rebuilds the item from the prefab name, so without a prefab there is nothing to
            // send.
            p.Write(item != null && item.m_dropPrefab != null);
            if (item == null || item.m_dropPrefab == null) return;
            p.Write(item.m_dropPrefab.name); p.Write(item.m_stack); p.Write(item.m_quality); p.Write(item.m_variant);
            p.Write(item.m_durability); p.Write(item.m_crafterID); p.Write(item.m_crafterName ?? ""); p.Write(item.m_worldLevel);
            // The count goes before the pairs so that Read knows how many key/value strings
            // follow.
            p.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData) { p.Write(kv.Key); p.Write(kv.Value); }
        }

        internal static ItemDrop.ItemData Read(ZPackage p)
        {
            if (!p.ReadBool()) return null;
            string prefab = p.ReadString();
            // The item is rebuilt by cloning the item data of the registered prefab with this
            // name. If ObjectDB is not ready or the name is unknown, item stays null.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData item = drop != null ? drop.m_itemData.Clone() : null;
            // The remaining fields are read even when item is null, so the read position still
            // ends at the end of this item.
            int stack = p.ReadInt(), quality = p.ReadInt(), variant = p.ReadInt();
            float durability = p.ReadSingle(); long crafter = p.ReadLong(); string crafterName = p.ReadString(); int worldLevel = p.ReadInt();
            int n = p.ReadInt();
            var data = new Dictionary<string, string>();
            // C# evaluates the indexer argument before the right-hand side, so the key string is
            // read before the value string. This matches the write order.
            for (int i = 0; i < n; i++) data[p.ReadString()] = p.ReadString();
            // With an unknown prefab the receiver gets no item, but the item's bytes have already
            // been consumed.
            if (item == null) return null;
            item.m_dropPrefab = go; item.m_stack = stack; item.m_quality = quality; item.m_variant = variant;
            item.m_durability = durability; item.m_crafterID = crafter; item.m_crafterName = crafterName; item.m_worldLevel = worldLevel;
            // The received dictionary replaces the clone's custom data outright rather than being
            // merged into it.
            item.m_customData = data;
            return item;
        }
    }
}
