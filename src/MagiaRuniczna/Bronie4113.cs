/*
 * Runs a cheat-gated weapon test: a console command gives test weapons, places a training dummy in
 * front of the player and shows an on-screen readout of heat, free flow, durability and the last
 * hit. On a host the command runs at once; on a connected client it sends an RPC to the server,
 * which checks the sender against its admin list and replies yes or no, and the client runs Start
 * only on a yes with a request still pending and cheats still on. Static fields hold the shared
 * state: s_on gates Note, Tick and the HUD, s_wait marks a pending request, and s_granted lets Go
 * skip the permission check inside Start. The readout drawn by BronieHud changes only when Tick
 * rebuilds it. Three rule classes at the end hold pure checks with self-tests for permission, icon
 * brightness and coverage, and shader names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    internal static class MagiaBronie4113
    {
        internal const string CmdName = "mr_testbroni";

        /// <summary>
        /// Guards Register so the console command is added only once, even if Register is called
        /// again.
        /// </summary>
        private static bool s_cmd;
        /// <summary>
        /// Master switch for the test; Note, Tick, Overlay, DummyOn and the HUD all do nothing
        /// while it is false, and only Start turns it on or off.
        /// </summary>
        private static bool s_on;
        private static GameObject s_dummy;
        private static BronieHud s_hud;

        /// <summary>
        /// Argument of a request waiting for the server's reply; null means nothing is pending, so
        /// Ask stores an empty string rather than null for a bare command.
        /// </summary>
        private static string s_wait;
        /// <summary>
        /// True only while Go is inside Start, so a client the server has approved is not stopped
        /// by the local host check in Start.
        /// </summary>
        private static bool s_granted;
        private static GUIStyle s_style;
        /// <summary>
        /// Last hit line from Note or NoteGrom; Tick appends it as the final line of the readout.
        /// </summary>
        private static string s_hit = "Jeszcze bez trafienia.";
        /// <summary>
        /// Readout text rebuilt by Tick and returned by Overlay while the test is on.
        /// </summary>
        private static string s_state = "";

        internal static void Register()
        {
            if (s_cmd) return;
            s_cmd = true;
            try
            {
                CommandManager.Instance.AddConsoleCommand(new Cmd());
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bronie4113.Cmd", ex);
            }
        }

        /// <summary>
        /// Both handlers are registered on every peer: OnAsk returns early unless this peer is the
        /// server, and OnYes acts only when this peer has a pending request.
        /// </summary>
        internal static void RegisterRpc(ZRoutedRpc inst)
        {
            if (inst == null) return;
            try
            {
                inst.Register<string>("MR4116Test", OnAsk);
                inst.Register<string, string>("MR4116Tak", OnYes);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bronie4113.Rpc", ex);
            }
        }

        private static bool CheatsOn()
        {
            try
            {
                return Console.instance != null && Console.instance.IsCheatsEnabled();
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bronie4113.Oszustwa", ex);
                return false;
            }
        }

        /// <summary>
        /// Decides whether a peer is a server admin. The listen host's own UID is accepted
        /// directly; anyone else is looked up by the host name of their socket in ZNet's admin
        /// list, reached through reflection on a non-public method and field. A missing peer,
        /// socket, host name or reflected member yields false, and so does any exception.
        /// </summary>
        private static bool Listed(long sender)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) return false;
                if (!net.IsDedicated() && net.IsServer() && sender == ZNet.GetUID()) return true;

                ZNetPeer peer = net.GetPeer(sender);
                if (peer == null || peer.m_socket == null) return false;
                string host = peer.m_socket.GetHostName();
                if (host == null) return false;

                MethodInfo mtd = net.GetType().GetMethod("ListContainsId", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                FieldInfo fld = net.GetType().GetField("m_adminList", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                if (mtd == null || fld == null) return false;

                object list = fld.GetValue(net);
                object r = mtd.Invoke(net, new[] { list, host });
                // The reflected call returns a boxed object, so only a boxed true counts as a
                // match.
                return r is true && (bool)r;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bronie4113.Gospodarz", ex);
            }
            return false;
        }

        /// <summary>
        /// Passes the local listen-server check as the second argument, so on a dedicated server or
        /// a connected client this returns false even with cheats on.
        /// </summary>
        internal static bool Allowed()
        {
            bool host = false;
            try
            {
                ZNet net = ZNet.instance;
                host = net != null && !net.IsDedicated() && net.IsServer();
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bronie4113.Swiat", ex);
            }
            return MagiaBronie4116Rules.MayUse(CheatsOn(), host);
        }

        /// <summary>
        /// Entry point for a weapon request. Without cheats it prints a prompt and stops. On the
        /// server it checks the local UID and runs Go directly; on a client it sends the argument
        /// to the server peer and leaves s_wait set until OnYes gets the reply.
        /// </summary>
        private static void Ask(string arg)
        {
            if (!CheatsOn())
            {
                try
                {
                    if (Console.instance != null) Console.instance.Print("Włącz oszustwa, potem wpisz komendę.");
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Bronie4113.Odmowa", ex);
                }
                return;
            }

            s_wait = arg ?? "";
            try
            {
                ZNet net = ZNet.instance;
                if (net != null && net.IsServer())
                {
                    if (!Listed(ZNet.GetUID()))
                    {
                        // Clearing s_wait here keeps a later stray reply from being treated as an
                        // answer to this request.
                        s_wait = null;
                        return;
                    }
                    Go(s_wait);
                    s_wait = null;
                    return;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(net.GetServerPeer().m_uid, "MR4116Test", s_wait);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bronie4113.Pytanie", ex);
            }
        }

        /// <summary>
        /// Server side of the request: a sender not on the admin list gets "nie", a listed sender
        /// that still has a peer gets "tak", and the original argument is echoed back so the client
        /// can run it.
        /// </summary>
        private static void OnAsk(long sender, string arg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (!Listed(sender))
                {
                    try { ZRoutedRpc.instance.InvokeRoutedRPC(sender, "MR4116Tak", arg ?? "", "nie"); }
                    catch (Exception ex) { MagiaLog.Site("Bronie4113.Nie", ex); }
                    return;
                }
                if (ZNet.instance.GetPeer(sender) == null) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "MR4116Tak", arg ?? "", "tak");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bronie4113.Serwer", ex);
            }
        }

        /// <summary>
        /// Client side of the reply. A "nie" with a request pending prints a refusal; a "tak" runs
        /// Go with the echoed argument only if a request is pending and cheats are still on. A
        /// reply arriving with nothing pending is ignored.
        /// </summary>
        private static void OnYes(long sender, string arg, string token)
        {
            if (token == "nie" && s_wait != null)
            {
                s_wait = null;
                try
                {
                    if (Console.instance != null) Console.instance.Print("Serwer odmówił: nie jesteś na liście adminów serwera (adminlist.txt).");
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Bronie4113.Odmowa2", ex);
                }
                return;
            }
            if (token != "tak" || s_wait == null) return;
            if (!CheatsOn())
            {
                s_wait = null;
                return;
            }
            Go(arg);
            s_wait = null;
        }

        /// <summary>
        /// Raises s_granted around Start so Start skips its own host check, and the finally block
        /// lowers it again even if Start throws; the result is printed only after that.
        /// </summary>
        private static void Go(string arg)
        {
            s_granted = true;
            string msg;
            try
            {
                msg = Start(arg);
            }
            finally
            {
                s_granted = false;
            }
            try
            {
                if (Console.instance != null) Console.instance.Print(msg);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bronie4113.Wynik", ex);
            }
        }

        /// <summary>
        /// Builds the label style once and caches it; because it reads GUI.skin it has to run
        /// inside OnGUI. The first loaded font whose name contains "Averia" or "Norse" wins;
        /// otherwise the first non-null font found is used, and the default label font stays if
        /// none exists.
        /// </summary>
        internal static GUIStyle Style()
        {
            if (s_style != null) return s_style;
            s_style = new GUIStyle(GUI.skin.label);
            try
            {
                Font[] all = Resources.FindObjectsOfTypeAll<Font>();
                Font best = null;
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        Font f = all[i];
                        if (f == null) continue;
                        string name = f.name ?? "";
                        if (name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            best = f;
                            break;
                        }
                        if (best == null) best = f;
                    }
                }
                if (best != null) s_style.font = best;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bronie4113.Czcionka", ex);
            }
            return s_style;
        }

        /// <summary>
        /// Formats one hit for the readout, skipping any damage type at or below 0.01. For example,
        /// Note(12.34, 0, 0, 0, 0) yields "przebicie 12.3  ". If every value is skipped, a fixed
        /// placeholder line is stored instead, so the last hit text is never empty.
        /// </summary>
        internal static void Note(float pierce, float slash, float poison, float spirit, float other)
        {
            if (!s_on) return;
            StringBuilder sb = new StringBuilder();
            if (pierce > 0.01f) sb.Append("przebicie ").Append(pierce.ToString("0.0")).Append("  ");
            if (slash > 0.01f) sb.Append("cięcie ").Append(slash.ToString("0.0")).Append("  ");
            if (poison > 0.01f) sb.Append("trucizna ").Append(poison.ToString("0.0")).Append("  ");
            if (spirit > 0.01f) sb.Append("duchowe ").Append(spirit.ToString("0.0")).Append("  ");
            if (other > 0.01f) sb.Append("inne ").Append(other.ToString("0.0")).Append("  ");
            if (sb.Length == 0) sb.Append("trafienie bez liczby");
            Remember(sb.ToString());
        }

        /// <summary>
        /// Same formatting for the Gromnica weapon, with its own damage types and a fixed name
        /// prefix; since the prefix is always present there is no empty-line fallback.
        /// </summary>
        internal static void NoteGrom(float pierce, float frost, float blunt, float lightning, float fire)
        {
            if (!s_on) return;
            StringBuilder sb = new StringBuilder("Gromnica  ");
            if (pierce > 0.01f) sb.Append("przebicie ").Append(pierce.ToString("0.0")).Append("  ");
            if (frost > 0.01f) sb.Append("mróz ").Append(frost.ToString("0.0")).Append("  ");
            if (blunt > 0.01f) sb.Append("tępe ").Append(blunt.ToString("0.0")).Append("  ");
            if (lightning > 0.01f) sb.Append("piorun ").Append(lightning.ToString("0.0")).Append("  ");
            if (fire > 0.01f) sb.Append("ogień ").Append(fire.ToString("0.0")).Append("  ");
            Remember(sb.ToString());
        }

        /// <summary>
        /// Stores the line for the readout and also writes it to the plugin log.
        /// </summary>
        private static void Remember(string line)
        {
            s_hit = line;
            try { MagiaRunicznaPlugin.Log?.LogInfo("Bronie 4113 trafienie: " + line); }
            catch (Exception ex) { MagiaLog.Site("Bronie4113.LogTraf", ex); }
        }

        /// <summary>
        /// Rebuilds the readout from the player's current weapon, the three heat values, free flow
        /// and durability. If reading free flow fails, it shows 0. With no weapon, durability and
        /// maximum show 0 and a fixed name is used. The bell slowdown line shows fixed numbers
        /// whenever BellHeld is true.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (!s_on || p == null) return;
            float free = 0f;
            try { free = MagiaEnergyEngineer946.Free(); }
            catch (Exception ex) { MagiaLog.Site("Bronie4113.Przeplyw", ex); }
            ItemDrop.ItemData it = p.GetCurrentWeapon();
            string name = it != null && it.m_shared != null ? (Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name) : "pusta dłoń";
            float d = it != null ? it.m_durability : 0f;
            float max = it != null && it.m_shared != null ? it.m_shared.m_maxDurability : 0f;
            s_state = name + "\nżar włóczni " + MagiaEngineer411.HeatSpear.ToString("0.0")
                + ", macki " + MagiaEngineer411.HeatWhip.ToString("0.0")
                + ", dzwonu " + MagiaEngineer411.HeatBell.ToString("0.0")
                + "\nwolny przepływ " + free.ToString("0.0")
                + "\nzużycie " + d.ToString("0") + " z " + max.ToString("0")
                + "\nspowolnienie dzwonu " + (MagiaEngineer411.BellHeld ? 0.45f.ToString("0.00") + " przez " + 1.4f.ToString("0.0") + " s" : "nie")
                + "\n" + s_hit;
        }

        /// <summary>
        /// Console command. Only the first argument is used and an empty one means the default set.
        /// </summary>
        private sealed class Cmd : ConsoleCommand
        {
            public override string Name { get { return CmdName; } }
            public override string Help { get { return "Rune World: mr_testbroni [wlocznia|macka|dzwon|gromnica|zadlo|szron|tarcza|roj|mlot|wszystkie|stop]. Daje broń i stawia manekina."; } }
            public override void Run(string[] args)
            {
                string arg = args != null && args.Length > 0 ? args[0] : "";
                // A connected client skips the local check because Allowed would always fail
                // there; the server decides in OnAsk instead.
                bool remote = false;
                try { remote = ZNet.instance != null && !ZNet.instance.IsServer(); }
                catch (Exception ex) { MagiaLog.Site("Bronie4113.Remote", ex); }

                if (!remote && !Allowed())
                {
                    Print("Test broni jest tylko dla gospodarza, przy włączonych oszustwach.");
                    return;
                }
                // Stop goes straight to Start, which allows stopping while the test is active
                // without asking the server.
                if (arg == "stop" || arg == "koniec")
                {
                    Print(Start(arg));
                    return;
                }
                Ask(arg);
            }

            private static void Print(string msg)
            {
                try { if (Console.instance != null) Console.instance.Print(msg); }
                catch (Exception ex) { MagiaLog.Site("Bronie4113.Print", ex); }
            }
        }

        /// <summary>
        /// Performs the test or stops it. Outside Go, it refuses unless Allowed passes, except for
        /// a stop while the test is on. Stop destroys the dummy and HUD and clears s_on. Otherwise
        /// it needs a local player, turns the test on, creates the HUD, replaces the dummy and
        /// gives weapons. The returned message reports how many items were given.
        /// </summary>
        internal static string Start(string arg)
        {
            string a = (arg ?? "").Trim().ToLowerInvariant();
            bool stop = a == "stop" || a == "koniec";
            if (!s_granted && !(stop && s_on) && !Allowed()) return "Test broni jest tylko dla gospodarza, przy włączonych oszustwach.";
            // Same normalised text as a; PrefabOf relies on it being trimmed and lower case.
            string which = (arg ?? "").Trim().ToLowerInvariant();
            if (which == "stop" || which == "koniec")
            {
                s_on = false;
                if (s_dummy != null) Object.Destroy(s_dummy);
                s_dummy = null;
                if (s_hud != null) Object.Destroy(s_hud.gameObject);
                s_hud = null;
                return "Test broni wyłączony.";
            }

            Player p = Player.m_localPlayer;
            if (p == null) return "Wejdź do świata, potem wpisz mr_testbroni.";
            // s_on is set before items are given, so hits made right away are already recorded by
            // Note.
            s_on = true;
            EnsureHud();

            string dum = SpawnDummy(p);
            int gave = 0;
            // An empty argument gives the four core weapons, "wszystkie" or "wszystko" gives all
            // nine, and any other word goes through PrefabOf; an unknown word is tried as a prefab
            // name as is and adds 0 if no such item exists.
            if (which.Length == 0)
            {
                gave += Give(p, "MR_WloczniaPrzyzwana");
                gave += Give(p, "MR_MackaBicz");
                gave += Give(p, "MR_PrzekletyDzwon");
                gave += Give(p, "MR_Gromnica");
            }
            else if (which == "wszystkie" || which == "wszystko")
            {
                gave += Give(p, "MR_WloczniaPrzyzwana");
                gave += Give(p, "MR_MackaBicz");
                gave += Give(p, "MR_PrzekletyDzwon");
                gave += Give(p, "MR_Gromnica");
                gave += Give(p, "MR_Zadlo");
                gave += Give(p, "MR_Szronnica");
                gave += Give(p, "MR_TarczaThurisaz");
                gave += Give(p, "MR_Roj");
                gave += Give(p, "MR_MlotJotunow");
            }
            else
            {
                gave += Give(p, PrefabOf(which));
            }

            string msg = "Test broni. Dano sztuk: " + gave + ". " + dum + " Napis nad manekinem pokazuje trafienie, żar, przepływ i zużycie. To samo jest w dzienniku. Koniec: mr_testbroni stop.";
            try { MagiaRunicznaPlugin.Log?.LogInfo("Bronie 4113: " + msg); }
            catch (Exception ex) { MagiaLog.Site("Bronie4113.Start", ex); }
            return msg;
        }

        /// <summary>
        /// Maps lower-case aliases, including forms with and without Polish letters, to item prefab
        /// names; an unmatched text is returned unchanged.
        /// </summary>
        private static string PrefabOf(string a)
        {
            if (a == "wlocznia" || a == "wlócznia" || a == "spear") return "MR_WloczniaPrzyzwana";
            if (a == "macka" || a == "bicz" || a == "whip") return "MR_MackaBicz";
            if (a == "dzwon" || a == "bell") return "MR_PrzekletyDzwon";
            if (a == "gromnica" || a == "grom") return "MR_Gromnica";
            if (a == "zadlo" || a == "żądło" || a == "zadloognia") return "MR_Zadlo";
            if (a == "szron" || a == "szronnica") return "MR_Szronnica";
            if (a == "tarcza") return "MR_TarczaThurisaz";
            if (a == "roj" || a == "rój") return "MR_Roj";
            if (a == "mlot" || a == "młot") return "MR_MlotJotunow";
            return a;
        }

        /// <summary>
        /// Adds one fresh copy of the item: stack 1, not equipped, durability set to its maximum.
        /// If the inventory refuses it, the item is dropped one metre above the player and still
        /// counts as 1. An unknown prefab, a missing inventory or an exception counts as 0.
        /// </summary>
        private static int Give(Player p, string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || p.GetInventory() == null) return 0;
            GameObject pre = null;
            try { pre = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null; }
            catch (Exception ex) { MagiaLog.Site("Bronie4113.Prefab", ex); }
            ItemDrop drop = pre != null ? pre.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null) return 0;
            ItemDrop.ItemData it = drop.m_itemData.Clone();
            it.m_stack = 1;
            it.m_equipped = false;
            it.m_dropPrefab = pre;
            if (it.m_shared != null) it.m_durability = it.m_shared.m_maxDurability;
            try
            {
                if (!p.GetInventory().AddItem(it)) ItemDrop.DropItem(it, 1, p.transform.position + Vector3.up, Quaternion.identity);
            }
            catch (Exception ex) { MagiaLog.Site("Bronie4113.Daj", ex); return 0; }
            return 1;
        }

        /// <summary>
        /// Destroys any previous dummy first, so there is at most one. The prefab is looked up
        /// under two spellings. The dummy is placed four metres ahead at the player's height and
        /// turned to face the player. The returned sentence is added to Start's message.
        /// </summary>
        private static string SpawnDummy(Player p)
        {
            if (s_dummy != null) Object.Destroy(s_dummy);
            s_dummy = null;

            GameObject pre = null;
            try
            {
                if (ZNetScene.instance != null)
                {
                    pre = ZNetScene.instance.GetPrefab("trainingdummy");
                    if (pre == null) pre = ZNetScene.instance.GetPrefab("TrainingDummy");
                }
            }
            catch (Exception ex) { MagiaLog.Site("Bronie4113.Manekin", ex); }

            Vector3 pos = p.transform.position + p.transform.forward * 4f;
            pos.y = p.transform.position.y;
            if (pre == null) return "W tej wersji gry nie ma manekina treningowego. Celuj w dowolnego wroga.";

            try
            {
                s_dummy = Object.Instantiate(pre, pos, Quaternion.LookRotation(-p.transform.forward));
                s_dummy.name = "MR4113_Manekin";
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bronie4113.ManekinSpawn", ex);
                return "Manekina nie udało się postawić.";
            }
            return "Manekin stoi cztery metry przed tobą.";
        }

        /// <summary>
        /// Creates the HUD object once and keeps it across scene loads; Start's stop path destroys
        /// it and clears s_hud, so the next Start creates a new one.
        /// </summary>
        private static void EnsureHud()
        {
            if (s_hud != null) return;
            GameObject go = new GameObject("MR4113_Napis");
            Object.DontDestroyOnLoad(go);
            s_hud = go.AddComponent<BronieHud>();
        }

        private sealed class BronieHud : MonoBehaviour
        {
            private void OnGUI()
            {
                // Hidden while the console is open so it does not cover console text.
                if (MagiaHudGate.ConsoleOpen) return;
                if (!s_on) return;
                string st = Overlay();
                if (string.IsNullOrEmpty(st)) return;
                Camera cam = Camera.main;
                // Draws a copy above the dummy when it is in view. A positive z means the point is
                // in front of the camera, and y is flipped because screen coordinates start at the
                // bottom while GUI coordinates start at the top. The label is 440 wide, shifted
                // 220 left to centre it.
                if (DummyOn() && cam != null)
                {
                    Vector3 scr = cam.WorldToScreenPoint(DummyPoint());
                    if (scr.z > 0f)
                    {
                        float y = Screen.height - scr.y;
                        GUI.Label(new Rect(scr.x - 220f, y, 440f, 140f), st, Style());
                    }
                }
                // A second copy is always drawn in the top-left corner, so the readout stays
                // visible when the dummy is off screen.
                GUI.Label(new Rect(16f, 16f, 520f, 160f), st, Style());
            }
        }

        internal static string Overlay()
        {
            if (!s_on) return "";
            return s_state;
        }

        /// <summary>
        /// Returns a point 2.2 metres above the dummy's root for the floating label, or the zero
        /// vector if there is no dummy.
        /// </summary>
        internal static Vector3 DummyPoint()
        {
            if (s_dummy == null) return Vector3.zero;
            return s_dummy.transform.position + Vector3.up * 2.2f;
        }

        internal static bool DummyOn()
        {
            return s_on && s_dummy != null;
        }

        /// <summary>
        /// Writes one diagnostic log line: mesh statistics for the three generated weapons, icon
        /// and renderer info for four item prefabs, and a fixed bell heat rate.
        /// </summary>
        internal static void LogMeshes()
        {
            StringBuilder sb = new StringBuilder("Bronie 4113:");
            AppendMesh(sb, "wlocznia");
            AppendMesh(sb, "macka");
            AppendMesh(sb, "dzwon");
            AppendItem(sb, "MR_WloczniaPrzyzwana");
            AppendItem(sb, "MR_MackaBicz");
            AppendItem(sb, "MR_PrzekletyDzwon");
            AppendItem(sb, "MR_Gromnica");
            sb.Append(" | dźwięki z prefabów gry, żar dzwonu na sekundę ").Append(3.75f.ToString("0.00"));
            MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Sums vertex counts over chunks that have a mesh, flags any mesh whose name contains
        /// "Cube", and tracks the longest bounds axis of any chunk. For example, two chunks with 24
        /// and 100 vertices and longest axes 0.5 and 1.8 give vertices 124 and longest 1.80. The
        /// part count includes chunks without a mesh.
        /// </summary>
        private static void AppendMesh(StringBuilder sb, string weapon)
        {
            MagiaEngineer411Chunk[] ch = MagiaEngineer411Mesh.Of(weapon);
            int n = ch != null ? ch.Length : 0;
            int verts = 0;
            bool cube = false;
            float biggest = 0f;
            if (ch != null)
            {
                for (int i = 0; i < ch.Length; i++)
                {
                    Mesh m = ch[i].Mesh;
                    if (m == null) continue;
                    verts += m.vertexCount;
                    if ((m.name ?? "").IndexOf("Cube", StringComparison.OrdinalIgnoreCase) >= 0) cube = true;
                    Vector3 b = m.bounds.size;
                    biggest = Mathf.Max(biggest, Mathf.Max(b.x, Mathf.Max(b.y, b.z)));
                }
            }
            sb.Append(" | ").Append(weapon).Append(" części ").Append(n).Append(" wierzchołki ").Append(verts)
              .Append(" sześcian ").Append(cube ? "tak" : "nie").Append(" najdłużej ").Append(biggest.ToString("0.00"));
        }

        /// <summary>
        /// An icon counts as present only if the first icon slot is non-null. Renderers are counted
        /// including inactive children, but only enabled ones are added.
        /// </summary>
        private static void AppendItem(StringBuilder sb, string prefab)
        {
            GameObject pre = null;
            try { pre = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null; }
            catch (Exception ex) { MagiaLog.Site("Bronie4113.Ikona", ex); }
            ItemDrop drop = pre != null ? pre.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData sh = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            bool icon = sh != null && sh.m_icons != null && sh.m_icons.Length > 0 && sh.m_icons[0] != null;

            int shown = 0;
            if (pre != null)
            {
                MeshRenderer[] rs = pre.GetComponentsInChildren<MeshRenderer>(true);
                for (int i = 0; i < rs.Length; i++) if (rs[i] != null && rs[i].enabled) shown++;
            }

            sb.Append(" | ").Append(prefab).Append(" ikona ").Append(icon ? "tak" : "nie")
              .Append(" widoczne siatki ").Append(shown);
        }

        /// <summary>
        /// Checks the three generated weapon meshes and collects every failure. A weapon fails if
        /// it has no chunks, any chunk is missing or has no vertices, a mesh name contains "Cube",
        /// a bounds axis exceeds 8, bounds are near zero, or the total is under 20 vertices. All
        /// failures are joined with "; "; the fixed success text is used only when the list is
        /// empty.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            List<string> b = new List<string>();
            string[] w = new[] { "wlocznia", "macka", "dzwon" };
            for (int i = 0; i < w.Length; i++)
            {
                MagiaEngineer411Chunk[] ch = MagiaEngineer411Mesh.Of(w[i]);
                if (ch == null || ch.Length == 0) { b.Add(w[i] + " bez siatki"); continue; }
                int verts = 0;
                for (int k = 0; k < ch.Length; k++)
                {
                    Mesh m = ch[k].Mesh;
                    // A missing or empty chunk is reported and skipped, so its other checks and
                    // its vertices are not counted.
                    if (m == null || m.vertexCount <= 0) { b.Add(w[i] + " pusta część"); continue; }
                    if ((m.name ?? "").IndexOf("Cube", StringComparison.OrdinalIgnoreCase) >= 0) b.Add(w[i] + " sześcian");
                    Vector3 s = m.bounds.size;
                    if (s.x > 8f || s.y > 8f || s.z > 8f) b.Add(w[i] + " za duża");
                    // A squared size below 1e-8 means the bounds diagonal is shorter than about
                    // 0.0001.
                    if (s.sqrMagnitude < 0.00000001f) b.Add(w[i] + " zerowe granice");
                    verts += m.vertexCount;
                }
                if (verts < 20) b.Add(w[i] + " mało wierzchołków");
            }
            why = b.Count == 0 ? "siatki broni nie są sześcianem, żar dzwonu 3,75 na sekundę, komenda mr_testbroni" : string.Join("; ", b.ToArray());
            return b.Count == 0;
        }
    }

    internal static class MagiaBronie4116Rules
    {
        internal const string SpearAnim = "spear_throw";
        internal const string WhipAnim = "swing_axe";
        internal const string BellAnim = "swing_axe";
        internal const float HitFallbackSec = 0.45f;
        internal const bool WhipZamachGry = true;

        // Oba warunki musza byc prawdziwe naraz: oszustwa i gospodarz.
        internal static bool MayUse(bool cheatsOn, bool serverSaysAdmin)
        {
            // Non-short-circuit & on two plain bools gives the same result as &&.
            return cheatsOn & serverSaysAdmin;
        }

        /// <summary>
        /// Cover is the share of visible pixels, and mean is the average brightness of visible
        /// pixels scaled to 0..1. For example, 100 pixels, 40 visible and a sum of 5120 give cover
        /// 0.4 and mean 128/255, about 0.502. No pixels gives zero for both; no visible pixels
        /// gives mean 0.
        /// </summary>
        internal static void IconStats(int pixels, int visible, long brightnessSum, out float mean, out float cover)
        {
            if (pixels <= 0) { mean = 0f; cover = 0f; return; }
            cover = (float)visible / pixels;
            mean = visible <= 0 ? 0f : (float)brightnessSum / visible / 255f;
        }

        internal static bool IconEmpty(float cover)
        {
            return cover < 0.02f;
        }

        /// <summary>
        /// An icon with too little coverage counts as empty, not dark, so the two checks never both
        /// hold.
        /// </summary>
        internal static bool IconDark(float mean, float cover)
        {
            return cover >= 0.02f && mean < 0.08f;
        }

        /// <summary>
        /// Checks the permission truth table, runs the icon statistics on the example above, and
        /// tests both icon thresholds from each side.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            List<string> b = new List<string>();
            if (MayUse(false, true) || MayUse(true, false) || !MayUse(true, true)) b.Add("oszustwa i gospodarz");
            float m; float c;
            IconStats(100, 40, 5120, out m, out c);
            if (m < 0.49f || m > 0.51f || c < 0.39f || c > 0.41f) b.Add("ikona");
            if (!IconEmpty(0.01f) || IconEmpty(0.20f) || !IconDark(0.05f, 0.20f) || IconDark(0.40f, 0.20f)) b.Add("próg ikony");
            why = b.Count == 0 ? "test broni wymaga oszustw i gospodarza; ikona ma jasność i pokrycie" : string.Join("; ", b.ToArray());
            return b.Count == 0;
        }
    }

    internal static class MagiaBronMat4118Rules
    {
        /// <summary>
        /// Rejects null or empty names, the two placeholder names, and names containing the listed
        /// fragments; these fragment checks are case-sensitive.
        /// </summary>
        internal static bool ShaderOk(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name == "brak" || name == "-") return false;
            if (name.IndexOf("Unlit2", StringComparison.Ordinal) >= 0) return false;
            if (name.IndexOf("Particles/Standard", StringComparison.Ordinal) >= 0) return false;
            if (name.IndexOf("InternalErrorShader", StringComparison.Ordinal) >= 0) return false;
            return true;
        }

        /// <summary>
        /// An empty or null name counts as a particle shader, so BodyShader rejects it before using
        /// the name.
        /// </summary>
        internal static bool ParticleShader(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            if (name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("Unlit2", StringComparison.Ordinal) >= 0) return true;
            if (name.IndexOf("Alpha Blended", StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// After the particle check, name is non-null. Snow and StaticRock shaders are excluded
        /// even if they otherwise match; a body shader must contain "Creature" or "Piece" with
        /// exact case.
        /// </summary>
        internal static bool BodyShader(string name)
        {
            if (ParticleShader(name)) return false;
            if (name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (name.IndexOf("StaticRock", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return name.IndexOf("Creature", StringComparison.Ordinal) >= 0
                || name.IndexOf("Piece", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Requires 8% coverage, a stricter bar than the 2% used by IconEmpty.
        /// </summary>
        internal static bool IconOk(float cover)
        {
            return cover >= 0.08f;
        }

        /// <summary>
        /// Tests each shader rule with known good and bad names and tests IconOk on both sides of
        /// its threshold.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            List<string> b = new List<string>();
            if (ShaderOk(null) || ShaderOk("") || ShaderOk("brak") || ShaderOk("Particles/Standard Unlit2")) b.Add("zly shader");
            if (!ShaderOk("Custom/Piece") || !ShaderOk("Custom/Creature")) b.Add("dobry shader");

            if (!ParticleShader("Legacy Shaders/Particles/Alpha Blended") || !ParticleShader("Particles/Standard Unlit2")) b.Add("czastki");
            if (!BodyShader("Custom/Creature") || BodyShader("Legacy Shaders/Particles/Alpha Blended") || BodyShader("Custom/StaticRock")) b.Add("cialo");

            if (IconOk(0.02f) || !IconOk(0.20f)) b.Add("ikona");

            why = b.Count == 0 ? "pusty shader i Unlit2 odpadają, pusta ikona też" : string.Join("; ", b.ToArray());
            return b.Count == 0;
        }
    }
}
