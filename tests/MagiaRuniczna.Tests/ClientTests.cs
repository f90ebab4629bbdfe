// The start as a player's client: a graphics device and a HUD whose loading screen fades once the player
// stands in the world, so the mod's client parts show: the clock, the key bar, the Flow orb, the
// rune-switch HUD, the Essence Converter's panel and the mr_podglad renders.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class ClientTests
    {
        private static bool Shown(System.Func<string, bool> what) => GUI.Shown.Any(s => s.Value != null && what(s.Value));

        // The Book of Runes in hand: the player is helped to it, and put back as it was afterwards.
        private static void WithTheBook(System.Action job)
        {
            var p = Play.Me;
            var inv = p.GetInventory();
            var book = inv.GetAllItems().FirstOrDefault(MagiaBookAccess.IsBookItem);
            bool added = book == null, held = book != null && p.IsItemEquiped(book);
            if (added) book = inv.AddItem("MagiaRuniczna_KsiegaRun", 1, 1, 0, 0L, "");
            try
            {
                if (!held) Assert.True(p.EquipItem(book));
                Play.Frames(40);   // the loading screen has faded by now
                job();
            }
            finally
            {
                if (!held) p.UnequipItem(book, false);
                if (added) inv.RemoveItem(book);
                Play.Frames(1);
            }
        }

        // With the Book in hand the screen shows the clock (hour and day), the key bar of the active rune
        // and the Flow orb's Y/s.
        [Fact]
        public void TheClockKeyBarAndFlowOrbAreDrawn() => WithTheBook(() =>
        {
            string all = string.Join(" | ", GUI.Shown.Select(s => s.Value));
            Assert.True(Shown(v => v.Contains("dzień ")), "no clock; shown: " + all);
            Assert.True(Shown(v => v.Contains("zmień runę")), "no key bar; shown: " + all);
            Assert.True(Shown(v => v.EndsWith(" Y/s")), "no Flow orb; shown: " + all);
        });

        // LeftAlt held with the Book shows the rune-switch HUD ("Wybór runy"); let go, it fades away.
        [Fact]
        public void LeftAltAndTheWheelWithTheBookShowTheRuneSwitchHud() => WithTheBook(() =>
        {
            try
            {
                Play.Line("hold LeftAlt");
                Play.Line("wheel 1");
                Play.Frames(5);
                var title = (TMPro.TMP_Text)Mod.Get("MagiaBookSwitchHud", "s_title");
                Assert.NotNull(title);
                Assert.True(title.gameObject.activeInHierarchy && title.GetComponentInParent<Canvas>().enabled);
                Assert.Contains("Wybór runy", title.text);
                Assert.True(((CanvasGroup)Mod.Get("MagiaBookSwitchHud", "s_cg")).alpha > 0.5f);
            }
            finally { Play.Line("release LeftAlt"); }
            Play.Frames(10);
            Assert.False(((GameObject)Mod.Get("MagiaBookSwitchHud", "s_root")).activeSelf);
        });

        // E on the Essence Converter (its lever turned away) opens its panel: "Ładuj Esencję" is on the
        // screen; Escape closes it.
        [Fact]
        public void EOnTheConverterOpensItsPanel()
        {
            var go = WorldTests.Build("MagiaRuniczna_Przetwornik", WorldTests.InFront(2f));
            Vector3 f = Play.Me.transform.forward; f.y = 0f;
            go.transform.right = f.normalized;   // the lever stands on its right side
            try
            {
                Play.Frames(2);
                Assert.True(Play.Me.GetHoverObject()?.GetComponent<Container>() != null, "hovered: " + Play.Me.GetHoverObject());
                Play.Line("press E");
                Play.Frames(2);
                Assert.True(Shown(v => v == "Ładuj Esencję"), "shown: " + string.Join(" | ", GUI.Shown.Select(s => s.Value)));
                Play.Line("press Escape");
                Play.Frames(2);
                Assert.False(Shown(v => v == "Ładuj Esencję"));
            }
            finally { if (InventoryGui.IsVisible()) InventoryGui.instance.Hide(); WorldTests.Remove(go); }
        }

        // mr_podglad typed into the console renders the mod's pieces into BepInEx/MagiaPodglad951/.
        [Fact]
        public void MrPodgladWritesItsImages()
        {
            string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "MagiaPodglad951");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Play.Line("mr_podglad");
            Play.Frames(2);
            Assert.True(Directory.Exists(dir) && Directory.GetFiles(dir, "*.png").Length > 0, "no images in " + dir);
        }
    }
}
