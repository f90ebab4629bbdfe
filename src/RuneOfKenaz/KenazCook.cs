/*
 * Once a second, finds raw meat items lying inside active Kenaz fire zones, advances a cooking
 * progress for each item and swaps finished pieces for their cooked prefab. It then charges each
 * zone's owner Eitr for the pieces that zone cooked. Run first gathers items from every zone into
 * one entry list, so an item seen by overlapping zones belongs to only one of them. It then walks
 * that list to count pieces, mark effects through KenazCookFx's Begin/Mark/End sequence and cook.
 * Progress is kept in a dictionary keyed by instance id and is pruned for items no longer found.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfKenaz
{
    // Kenaz przy ogniu: surowe mięso leżące na ziemi w strefie Kenaza samo się przypieka,
    // a koszt w Eitrze płaci strefa (nie per kawałek). Zamianę robi właściciel przedmiotu,
    // koszt pobiera właściciel strefy.
    internal static class KenazCook
    {
        // Górny limit kawałków rozliczanych w jednym tiku.
        private const int MaxEntries = 256;
        /// <summary>
        /// Time.time at or after which the next Run may happen; Tick moves it one second ahead each
        /// time it runs.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Layer mask for the "item" layer, looked up lazily in Run; zero means it has not been
        /// looked up yet.
        /// </summary>
        private static int s_mask;
        /// <summary>
        /// Shared overlap buffer; a zone reports at most 96 colliders per tick, and any further
        /// ones are not seen.
        /// </summary>
        private static readonly Collider[] s_buf = new Collider[96];
        /// <summary>
        /// Cooking progress per ItemDrop instance id, carried across ticks until the item converts
        /// or stops being found.
        /// </summary>
        private static readonly Dictionary<int, float> s_prog = new Dictionary<int, float>(16);
        /// <summary>
        /// Ids of items met in the current tick; used at the end of Run to drop the progress of
        /// items that vanished.
        /// </summary>
        private static readonly HashSet<int> s_seen = new HashSet<int>();
        private static readonly List<int> s_gone = new List<int>(8);
        private static readonly List<Entry> s_ent = new List<Entry>(32);
        /// <summary>
        /// Maps an instance id to its index in s_ent, so an item hit through several colliders or
        /// zones keeps a single entry.
        /// </summary>
        private static readonly Dictionary<int, int> s_idx = new Dictionary<int, int>(32);
        /// <summary>
        /// Number of cooking pieces per zone index, in the same order as FireZone.s_all; this count
        /// sets that zone's cost.
        /// </summary>
        private static readonly List<int> s_cnt = new List<int>(8);

        // Czas poprzedniego tiku; pierwszy tik po włączeniu liczy dt = 1 s.
        private static float s_last = -1f;

        internal static void Tick()
        {
            float now = Time.time;
            // Throttles Run to at most once per second; dt is the real time since the previous
            // run, e.g. calls at 10.0 and 11.3 give dt 1.3.
            if (now < s_next) return;
            float dt = s_last < 0f ? 1f : now - s_last;
            s_last = now;
            s_next = now + 1f;
            // Exceptions from Run are logged and swallowed, and because s_next has already moved,
            // a failing run is retried only a second later.
            try { Run(dt); }
            catch (Exception e) { MagiaLog.Site("KenazCook.Tick", e); }
        }

        /// <summary>
        /// One cookable piece found this tick: the item and its network view, the cooked prefab and
        /// cook time from CookInfo, and the zone index and key it was assigned to.
        /// </summary>
        private struct Entry
        {
            public ItemDrop It;
            public ZNetView Nv;
            public GameObject Cooked;
            public float CookTime;
            public int Zone;
            public long Key;
            public int Id;
        }

        private static void Run(float dt)
        {
            // When cooking is switched off, no zones exist or the scene or object database is
            // missing, all progress is discarded and effects are cleared, so pieces start from
            // zero once cooking resumes. Because && binds before ||, a null config entry counts as
            // enabled.
            if (RuneOfKenazPlugin.CookMeat != null && !RuneOfKenazPlugin.CookMeat.Value
                || FireZone.s_all.Count == 0 || ZNetScene.instance == null || ObjectDB.instance == null)
            {
                if (s_prog.Count > 0) s_prog.Clear();
                KenazCookFx.Clear();
                return;
            }
            if (s_mask == 0) s_mask = LayerMask.GetMask("item");

            // With no config entry the fallback is 3, which the cap below also lowers to 0.5 Eitr
            // per second per piece.
            float perSecPer = RuneOfKenazPlugin.CookMeatEitrPerSec != null
                ? Mathf.Max(0f, RuneOfKenazPlugin.CookMeatEitrPerSec.Value) : 3f;
            // Stawka na kawałek ma sufit 0.5 Eitru/s.
            perSecPer = Mathf.Min(perSecPer, 0.5f);

            bool fxWanted = KenazCookFx.Enabled;

            // Zbierz kawałki ze wszystkich stref raz na cały tik.
            s_ent.Clear();
            s_idx.Clear();
            for (int z = 0; z < FireZone.s_all.Count; z++)
            {
                FireZone f = FireZone.s_all[z];
                if (f == null || !KenazCookRules.ZoneLive(f.IsActive, f.IsDispelling)) continue;
                long key = f.ZoneKey;
                // Broad query with half a metre of margin; ContainsPoint below decides whether the
                // item really counts.
                int n = Physics.OverlapSphereNonAlloc(f.GroundCenter, f.Radius + 0.5f, s_buf, s_mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider col = s_buf[i];
                    if (col == null) continue;
                    // The collider may sit on a child object, so the ItemDrop is searched for
                    // upward.
                    ItemDrop it = col.GetComponentInParent<ItemDrop>();
                    if (it == null || it.m_itemData == null || it.m_itemData.m_shared == null) continue;
                    int id = it.GetInstanceID();
                    int hit;
                    bool have = s_idx.TryGetValue(id, out hit);
                    // Ten sam ItemDrop w dwóch strefach liczy się raz: strefę wybiera PreferZone.
                    if (have && !KenazCookRules.PreferZone(key, s_ent[hit].Key)) continue;
                    // Once 256 distinct items are collected, new ones are ignored, but an item
                    // already known may still move to a preferred zone.
                    if (!have && s_ent.Count >= MaxEntries) continue;
                    ZNetView nv = it.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    string raw = RawName(it);
                    bool meat = MagiaPozoga.IsMeatName(raw);
                    GameObject cooked; float ct;
                    if (!meat || !MagiaKenazCookedDrops.CookInfo(raw, out cooked, out ct)) continue;
                    if (cooked == null || cooked.GetComponent<ItemDrop>() == null) continue;
                    if (!f.ContainsPoint(it.transform.position)) continue;   // realny zasięg strefy
                    Entry e = new Entry { It = it, Nv = nv, Cooked = cooked, CookTime = ct, Zone = z, Key = key, Id = id };
                    // Replacing in place keeps the index stored in s_idx valid.
                    if (have) s_ent[hit] = e;
                    else { s_idx[id] = s_ent.Count; s_ent.Add(e); }
                }
            }

            s_seen.Clear();
            while (s_cnt.Count < FireZone.s_all.Count) s_cnt.Add(0);
            for (int z = 0; z < s_cnt.Count; z++) s_cnt[z] = 0;
            KenazCookFx.Begin();
            for (int k = 0; k < s_ent.Count; k++)
            {
                Entry e = s_ent[k];
                FireZone f = FireZone.s_all[e.Zone];
                if (f == null || e.It == null) continue;
                // Items in a zone that is not cooking are still marked seen, so their progress is
                // kept while the zone pauses instead of being pruned.
                s_seen.Add(e.Id);
                bool cooks = KenazCookRules.ZoneCooks(f.IsActive, f.IsDispelling, f.PouredEitr);
                if (!cooks) continue;
                s_cnt[e.Zone]++;   // ile kawałków piecze strefa — do rozdziału kosztu
                if (KenazCookRules.Effect(true, fxWanted, cooks, true, true)) KenazCookFx.Mark(e.It);
                // Counting and the effect mark happen above this check, so neither depends on
                // whether this client owns the item.
                if (!KenazCookRules.CanCook(true, cooks, e.Nv.IsOwner(), true, true)) continue;
                float prog;
                // A missing id leaves prog at 0, so a new piece starts from the beginning.
                s_prog.TryGetValue(e.Id, out prog);
                prog = KenazCookRules.Advance(prog,
                    KenazCookRules.CookSeconds(f.PouredEitr, dt, MagiaKenazSaturationRules.Scale(perSecPer, f.UpkeepMul())));
                if (!KenazCookRules.Done(prog, e.CookTime))
                {
                    s_prog[e.Id] = prog;
                    continue;
                }
                // A failed conversion keeps the progress, so the piece is retried on the next
                // tick.
                if (Convert(e.It, e.Nv, e.Cooked, f)) s_prog.Remove(e.Id);
                else s_prog[e.Id] = prog;
            }
            KenazCookFx.End();

            // Koszt pobiera właściciel strefy, zależnie od liczby pieczonych kawałków.
            for (int z = 0; z < s_cnt.Count && z < FireZone.s_all.Count; z++)
            {
                if (s_cnt[z] <= 0) continue;
                FireZone f = FireZone.s_all[z];
                // Only the zone owner writes the reduced pool; other clients skip the charge for
                // the same zone.
                if (f == null || !f.IsZoneOwner) continue;
                try
                {
                    float eitr = f.PouredEitr;
                    float cost = KenazCookRules.Cost(eitr, dt, MagiaKenazSaturationRules.Scale(perSecPer, f.UpkeepMul()), s_cnt[z]);
                    if (cost <= 0f) continue;   // nic do pobrania
                    // Logs the amount actually removed, the difference between the pool before and
                    // after.
                    MagiaPoolDiag.Circle(f.transform.position, "Kenaz", "gotowanie", eitr - KenazCookRules.PoolAfter(eitr, cost));
                    f.SetPouredLocal(KenazCookRules.PoolAfter(eitr, cost));
                    MagiaRuneStats.AddEitr(MagiaRuneId.Kenaz, cost);
                }
                catch (Exception e) { MagiaLog.Site("KenazCook.Run#koszt", e); }
            }

            // Kawałek wyjęty/zjedzony/zniknął bez konwersji — bez wiecznego zaległego postępu.
            if (s_prog.Count > 0)
            {
                s_gone.Clear();
                foreach (KeyValuePair<int, float> kv in s_prog)
                    if (!s_seen.Contains(kv.Key)) s_gone.Add(kv.Key);
                // Keys are collected first and removed afterwards, because a Dictionary cannot be
                // changed while it is being enumerated.
                for (int i = 0; i < s_gone.Count; i++) s_prog.Remove(s_gone[i]);
            }
        }

        /// <summary>
        /// Replaces one raw item with a new cooked one that carries the source's stack (through
        /// CookedStack), cheated flag and world level. It returns true only once the source has
        /// been destroyed; on false nothing has changed, and the caller keeps the progress.
        /// </summary>
        private static bool Convert(ItemDrop it, ZNetView nv, GameObject cooked, FireZone z)
        {
            // Checked again here because only the owner of the network view should destroy the
            // source.
            if (!nv.IsOwner()) return false;
            GameObject co = null;
            bool moved = false;
            Vector3 at = it.transform.position;   // miejsce kawałka — na blysk po zamianie
            try
            {
                int stack = KenazCookRules.CookedStack(it.m_itemData.m_stack);
                co = UnityEngine.Object.Instantiate(cooked, it.transform.position, it.transform.rotation);
                ItemDrop made = co.GetComponent<ItemDrop>();
                if (made == null) { UnityEngine.Object.Destroy(co); return false; }
                ItemDrop.OnCreateNew(made, it.m_itemData.m_cheated);
                made.m_itemData.m_worldLevel = it.m_itemData.m_worldLevel;
                made.SetStack(stack);
                // Destroying through ZNetScene removes the item from the network, not only
                // locally.
                ZNetScene.instance.Destroy(it.gameObject);
                moved = true;   // od teraz źródło ma zniknąć — kopia musi zostać, co by zaszło
            }
            catch (Exception e)
            {
                MagiaLog.Site("KenazCook.Convert", e);
                // Źródło nie zostało usunięte: cofnij kopię.
                try { if (co != null && !moved) ZNetScene.instance.Destroy(co); }
                catch (Exception u) { MagiaLog.Site("KenazCook.Convert#undo", u); }
                if (!moved) return false;
            }
            // Blysk po zamianie, rozsyłany przez strefę.
            try { z.BroadcastCookDone(at + Vector3.up * 0.15f); }
            catch (Exception e) { MagiaLog.Site("KenazCook.Convert#blysk", e); }
            return true;
        }

        // Nazwa prefabu przedmiotu (albo GameObjectu), bez sufiksu (Clone).
        private static string RawName(ItemDrop it)
        {
            // Prefers the drop prefab name over the object name; e.g. "X(Clone)" becomes "X", and
            // an empty name is returned as it is.
            string n = it.m_itemData != null && it.m_itemData.m_dropPrefab != null ? it.m_itemData.m_dropPrefab.name : null;
            if (string.IsNullOrEmpty(n)) n = it.gameObject.name;
            if (!string.IsNullOrEmpty(n) && n.EndsWith("(Clone)", StringComparison.Ordinal))
                n = n.Substring(0, n.Length - "(Clone)".Length);
            return n;
        }
    }
}
