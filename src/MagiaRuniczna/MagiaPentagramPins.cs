/*
 * Mirrors pentagram markers from the server's world objects onto minimaps as pins. On the server,
 * Tick runs a sliced scan for "MR_ZnakKsztaltu" objects every few seconds, and Scan filters and
 * sorts the live ones. A change in the Sig text, or 15 seconds passing, sends the list over the
 * Rpc channel. OnList accepts only server packages, stores them in s_last and calls Apply, which
 * adds, moves and removes minimap pins to match. Reset forgets tracked state so the next completed
 * scan is sent at once.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaPentagramPins
    {
        internal const string Rpc = "MR_PieczecPinezki";
        /// <summary>
        /// Earliest time a new scan may start.
        /// </summary>
        private static float s_scanAt;
        /// <summary>
        /// Time after which an unchanged list is sent again.
        /// </summary>
        private static float s_sendAt;
        /// <summary>
        /// The ZRoutedRpc object the handler was registered on. Comparing against it lets Tick
        /// register again whenever that instance is replaced.
        /// </summary>
        private static object s_reg;
        /// <summary>
        /// The minimap that the tracked pins were added to.
        /// </summary>
        private static Minimap s_map;
        private static Sprite s_icon;
        /// <summary>
        /// Set after the first icon attempt, so a failed load is not retried for every pin.
        /// </summary>
        private static bool s_iconTried;
        internal static int Sent;

        private static readonly Dictionary<ZDOID, Minimap.PinData> s_pins = new Dictionary<ZDOID, Minimap.PinData>();
        /// <summary>
        /// Label kind for each pin: 1 for a choice site, 0 otherwise. Apply uses it to detect a
        /// change of kind and rebuild the pin.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> s_labels = new Dictionary<ZDOID, int>();
        private struct Entry { public ZDOID Id; public Vector3 Pos; public int Site; }
        /// <summary>
        /// Latest received list; OnList replaces it as a whole rather than editing it in place.
        /// </summary>
        private static List<Entry> s_last = new List<Entry>();
        private static readonly List<ZDO> s_tmp = new List<ZDO>();
        /// <summary>
        /// Signature of the list sent last.
        /// </summary>
        private static string s_sig = "";

        internal static int Shown { get { return s_pins.Count; } }
        private static readonly MagiaZdoSlice s_slice = new MagiaZdoSlice();

        internal static void Tick()
        {
            try
            {
                if (ZRoutedRpc.instance != null && !ReferenceEquals(s_reg, ZRoutedRpc.instance))
                {
                    ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnList);
                    s_reg = ZRoutedRpc.instance;
                }
                // Only the server scans. In every other case Cancel is called on the slice and the
                // tick ends.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                {
                    s_slice.Cancel();
                    return;
                }
                // A new scan starts at most every 3 seconds, counted from when the previous one
                // started.
                if (!s_slice.Running)
                {
                    if (Time.time < s_scanAt)
                    {
                        return;
                    }
                    s_scanAt = Time.time + 3f;
                    s_slice.Start("MR_ZnakKsztaltu");
                }
                // Step advances the slice. Result is used only once Step returns true, so one scan
                // can span several ticks.
                if (!s_slice.Step())
                {
                    return;
                }
                List<Entry> next = Scan(s_slice.Result);
                string sig = Sig(next);
                // An unchanged list is skipped until 15 seconds have passed; after that it is sent
                // again.
                if (sig == s_sig && Time.time < s_sendAt)
                {
                    return;
                }
                s_sig = sig;
                s_sendAt = Time.time + 15f;
                // Package layout: int version 1, an entry count, then an id, a position and a site
                // for each entry. OnList reads the fields in this same order.
                ZPackage pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(next.Count);
                foreach (Entry e in next)
                {
                    pkg.Write(e.Id);
                    pkg.Write(e.Pos);
                    pkg.Write(e.Site);
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { pkg });
                Sent++;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaPentagramPins.Tick", e);
            }
        }

        private static List<Entry> Scan(List<ZDO> found)
        {
            List<Entry> outList = new List<Entry>();
            double now = CircleLifetime.NowMs();
            foreach (ZDO zdo in found)
            {
                // Keeps objects whose "mr_gl_k" is 4 and that PentagramPinRules.Alive accepts,
                // given the current time, the claim hold and the ritual hold.
                if (zdo != null && zdo.IsValid() && zdo.GetInt("mr_gl_k", 0) == 4
                    && PentagramPinRules.Alive(
                        zdo.GetLong("mr_gl_u", 0L), MagiaOdyn.ClaimHold(zdo),
                        MagiaStarRitual.Holds(zdo), now))
                {
                    outList.Add(new Entry
                    {
                        Id = zdo.m_uid,
                        Pos = zdo.GetPosition(),
                        Site = zdo.GetInt("mr_od_l", 0),   // >0 = miejsce Mocy wyboru
                    });
                }
            }
            // Sorts by UserID and then ID, so the same set always comes out in the same order and
            // gives the same Sig. Without sorting, a change in scan order alone would force a
            // resend.
            outList.Sort(delegate (Entry a, Entry b)
            {
                return a.Id.UserID != b.Id.UserID
                    ? a.Id.UserID.CompareTo(b.Id.UserID) : a.Id.ID.CompareTo(b.Id.ID);
            });
            return outList;
        }

        /// <summary>
        /// Positions are rounded to whole units, so small moves leave the signature unchanged; x
        /// 10.2 and 10.4 both give 10.
        /// </summary>
        private static string Sig(List<Entry> l)
        {
            StringBuilder b = new StringBuilder();
            foreach (Entry e in l)
            {
                b.Append(e.Id.ToString()).Append(':').Append(e.Site).Append(':')
                    .Append(Mathf.RoundToInt(e.Pos.x)).Append(',')
                    .Append(Mathf.RoundToInt(e.Pos.z)).Append(';');
            }
            return b.ToString();
        }

        private static void OnList(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || pkg == null)
                {
                    return;
                }
                ZNetPeer peer = ZNet.instance.GetServerPeer();
                // On the server, its own session id counts as the sender; on a client, the sender
                // must be the server peer's uid.
                bool fromServer = ZNet.instance.IsServer()
                    ? sender == ZDOMan.GetSessionID() : peer != null && sender == peer.m_uid;
                if (!fromServer || pkg.ReadInt() != 1)
                {
                    return;
                }
                // The count is clamped to 0..500: a negative count reads nothing, and a larger
                // count reads only the first 500 entries.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 500);
                List<Entry> l = new List<Entry>(n);
                for (int i = 0; i < n; i++)
                {
                    l.Add(new Entry
                    {
                        Id = pkg.ReadZDOID(),
                        Pos = pkg.ReadVector3(),
                        Site = pkg.ReadInt(),
                    });
                }
                // The list is assigned only after the whole package is read, so an exception
                // partway through leaves the previous list in place.
                s_last = l;
                Apply();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaPentagramPins.OnList", e);
            }
        }

        internal static void Apply()
        {
            if (Minimap.instance == null)
            {
                return;
            }
            // When the minimap is replaced, the tracked pins belong to the old map. Tracking is
            // cleared so that every pin is added again.
            if (!ReferenceEquals(s_map, Minimap.instance))
            {
                s_pins.Clear();
                s_labels.Clear();
                s_map = Minimap.instance;
            }
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            float qx, qz;
            bool hideQuest = MagiaOdynSite.QuestPinAt(out qx, out qz);
            foreach (Entry e in s_last)
            {
                // Choice-site entries near the quest pin are skipped and not marked seen, so the
                // loop below removes any existing pin for them.
                if (e.Site > 0 && PentagramPinRules.HiddenByQuest(hideQuest, e.Pos.x - qx, e.Pos.z - qz))
                {
                    continue;   // stoi na pinezce wyboru
                }
                seen.Add(e.Id);
                Minimap.PinData pin;
                int label = e.Site > 0 ? 1 : 0;
                int had;
                // An existing pin is kept when its label kind is unchanged and it lies within 1
                // unit (sqrMagnitude < 1). Otherwise the old pin is removed and a new one is
                // added.
                if (s_pins.TryGetValue(e.Id, out pin) && pin != null
                    && s_labels.TryGetValue(e.Id, out had) && had == label)
                {
                    if ((pin.m_pos - e.Pos).sqrMagnitude < 1f)
                    {
                        continue;
                    }
                }
                if (pin != null)
                {
                    Remove(pin);
                }
                pin = MagiaOdynSite.AddPin(e.Pos, PentagramPinRules.Label(e.Site), Minimap.PinType.Icon3);
                if (pin != null)
                {
                    Sprite icon = Icon();
                    if (icon != null)
                    {
                        pin.m_icon = icon;
                    }
                    pin.m_doubleSize = false;
                }
                // The pin is stored even when AddPin returns null. The null entry fails the reuse
                // check next time, so adding is retried.
                s_pins[e.Id] = pin;
                s_labels[e.Id] = label;
            }
            // Ids are collected first because s_pins cannot be changed while it is being
            // enumerated.
            List<ZDOID> drop = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Minimap.PinData> kv in s_pins)
            {
                if (!seen.Contains(kv.Key))
                {
                    drop.Add(kv.Key);
                }
            }
            foreach (ZDOID id in drop)
            {
                Remove(s_pins[id]);
                s_pins.Remove(id);
                s_labels.Remove(id);
            }
        }

        /// <summary>
        /// Logs any exception instead of throwing, so one failing pin does not stop the rest of
        /// Apply.
        /// </summary>
        private static void Remove(Minimap.PinData pin)
        {
            try
            {
                if (pin != null && Minimap.instance != null)
                {
                    Minimap.instance.RemovePin(pin);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaPentagramPins.Remove", e);
            }
        }

        /// <summary>
        /// Built lazily once; the sprite covers the whole texture with a centred pivot.
        /// </summary>
        private static Sprite Icon()
        {
            if (s_icon != null || s_iconTried)
            {
                return s_icon;
            }
            s_iconTried = true;
            try
            {
                Texture2D t = MagiaGlyphIcon.Texture(GlyphKind.Pentagram);
                if (t != null)
                {
                    s_icon = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaPentagramPins.Icon", e);
            }
            return s_icon;
        }

        /// <summary>
        /// The empty signature and a zero s_sendAt make the next completed server scan send at
        /// once.
        /// </summary>
        internal static void Reset()
        {
            s_pins.Clear();
            s_labels.Clear();
            s_last = new List<Entry>();
            s_sig = "";
            s_sendAt = 0f;
        }
    }
}
