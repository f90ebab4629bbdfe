using RuneOfRaidho;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Runa Raidho na słupie: słup = stała KOTWICA PORTALU.
    /// Gracz z Raidho w slupie dostaje stala kotwice przywolania tuz przy slupie.</summary>
    internal static class PillarRaidho
    {
        internal const float Radius = 2f;
        internal const float Upkeep = 0.0f;

        /// <summary>Klucz ZDO slupa, pod ktorym lezy kotwica danego pola – niesie numer pola.</summary>
        internal const string ZAnchor = "mr_slup_raidho_kotwica";

        /// <summary>Nazwa na kamieniu/dymku.</summary>
        internal const string AnchorName = "Słup Raidho";

        internal static int Spawned;

        /// <summary>Raidho stoi w slocie słupa, kotwica idzie na klucz TEGO SAMEGO pola –
        /// żeby kotwica znała swoje pole.</summary>
        internal static void Local(MagiaPillarPiece pc, int level, float radius, bool active)
        {
            // Only the owner of the pillar here places an anchor, so several clients do not each
            // spawn one.
            if (pc == null || !pc.IsOwnerHere) return;
            int slot = pc.SlotOf(MagiaRuneId.Raidho);
            // Without Raidho in any slot this pillar has no anchor to keep.
            if (slot < 0) return;
            try { Ensure(pc, slot, level); }
            catch (System.Exception ex) { MagiaLog.Site("PillarRaidho.Ensure", ex); }
        }

        /// <summary>Czy ta runa stoi NA TYM słupie.</summary>
        internal static bool Holds(ZDO pillar)
        {
            return pillar != null && MagiaPillarPiece.SlotOf(pillar, MagiaRuneId.Raidho) >= 0;
        }

        /// <summary>Stawia kotwicę dla pola, jeśli jej brak albo została rozproszona.</summary>
        private static void Ensure(MagiaPillarPiece pc, int slot, int level)
        {
            var slup = pc.ZdoForRules;
            if (slup == null || ZDOMan.instance == null || ZNetScene.instance == null) return;

            // The key carries the slot number, so each slot keeps its own anchor reference.
            string key = PillarSockets.Key(ZAnchor, slot);
            var old = slup.GetZDOID(key);
            // With no recorded anchor, a new one is spawned straight away.
            if (!old.IsNone())
            {
                var o = ZDOMan.instance.GetZDO(old);
                // Rozproszona kotwica jest stawiana na nowo.
                bool brak = o != null && !o.GetBool("ror_dispelled");
                // The recorded anchor exists and is not dispelled, so nothing is placed.
                if (brak)
                    return;
                // Okno łaski — po narodzinach słupa ZDO kotwicy mogło jeszcze nie przyjść.
                if (o == null && Time.time - pc.BornAt < 10f)
                    return;
            }

            var prefab = RuneOfRaidhoPlugin.AnchorPrefab;
            if (prefab == null) return;

            float height = RuneOfRaidhoPlugin.GlyphHeight != null ? RuneOfRaidhoPlugin.GlyphHeight.Value : 1.05f;
            var pos = pc.transform.position + Vector3.up * height;

            var go = Object.Instantiate(prefab, pos, Quaternion.identity);
            var zv = go != null ? go.GetComponent<ZNetView>() : null;
            // An object without a valid network view cannot hold the anchor data, so it is removed
            // again.
            if (zv == null || !zv.IsValid())
            {
                if (go != null) Object.Destroy(go);
                return;
            }

            long pid = pc.PidAt(slot);
            string name = "?";
            try
            {
                var lp = Player.m_localPlayer;
                // The name is filled in only when the slot's player is the local player. Otherwise
                // it stays "?".
                if (lp != null && lp.GetPlayerID() == pid) name = lp.GetPlayerName() ?? "?";
            }
            catch (System.Exception ex) { MagiaLog.Site("PillarRaidho.Owner", ex); }

            var z = zv.GetZDO();
            // The level is clamped to 1..4. For example, 0 becomes 1 and 7 becomes 4.
            z.Set("ror_level", Mathf.Clamp(level, 1, 4));
            z.Set("ror_owner_pid", pid);
            z.Set("ror_owner_name", name);
            z.Set("ror_dispelled", false);
            z.Set("ror_name", AnchorName);
            // Znacznik kotwicy słupa.
            z.Set("magia_slup", true);
            z.Set("ror_pillar", slup.m_uid);

            // The id is written back last, after every anchor field is set.
            slup.Set(key, z.m_uid);
            Spawned++;
            MagiaRunicznaPlugin.Log?.LogInfo($"0.40.599: słup Raidho – postawiono stałą kotwicę portalu (pole {slot}, gracz {pid})");
        }

        /// <summary>Kotwica słupa nie działa jak samodzielna kotwica stawiana ręcznie.</summary>
        public static bool OwnLook(bool pillarAnchor) => !pillarAnchor;

        internal static bool SelfTest(out string bad)
        {
            bad = null;
            // Kotwica słupa NIE liczy się do utrzymania.
            if (!CircleUpkeepRules.Counts(false, false, false, 0f, 1f) ||
                CircleUpkeepRules.Counts(false, true, false, 0f, 1f))
                bad = "kotwica słupa liczy się do utrzymania";
            return bad == null;
        }
    }
}
