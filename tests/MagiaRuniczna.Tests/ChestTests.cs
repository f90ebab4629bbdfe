// Shared chests: items go into a chest through the chest owner's request and its response.
using System;
using System.Linq;
using MagiaRuniczna.WspolneSkrzynie;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class ChestTests
    {
        private const System.Reflection.BindingFlags All = (System.Reflection.BindingFlags)(-1);
        // MUC_RequestItemAdd: the wood leaves the player's bag at once, the owner puts it into the chest,
        // and the response closes the request.
        [Fact]
        public void ItemGoesIntoAChestThroughTheRequestAndItsResponse()
        {
            var p = Play.Me;
            var go = new GameObject("piece_chest_test");
            go.transform.position = p.transform.position + p.transform.forward * 2f;
            go.AddComponent<ZNetView>();
            var chest = go.AddComponent<Container>();
            try
            {
                Play.Frames(2);
                var inv = p.GetInventory();
                inv.AddItem("Resin", 7, 1, 0, 0L, "");
                var resin = inv.GetItem("$item_resin") ?? inv.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Resin");
                string name = resin.m_shared.m_name;
                int mine = inv.CountItems(name);
                typeof(ContainerHandler).GetMethod("AddItemToChest", All).Invoke(null, new object[] { chest, resin, inv, new Vector2i(0, 0), p.GetZDOID(), 7 });
                Play.Frames(5);
                Assert.Equal(7, chest.GetInventory().CountItems(name));
                Assert.Equal(mine - 7, inv.CountItems(name));
                Assert.Empty((System.Collections.IDictionary)typeof(ContainerHandler).GetField("Pending", All).GetValue(null));
            }
            finally { ZNetScene.instance.Destroy(go); Play.Frames(1); }
        }
    }
}
