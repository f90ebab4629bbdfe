/*
 * Uses reflection and a raw scan of the IL in every method of this assembly to check that each
 * rune listed in s_specs is wired into the shared input gates. Each rune must be registered with
 * the click, E and wheel registries when its spec asks for it, and its code must call one of the
 * book-access methods. When the spec names a circle type, that type must exist, have a spawn
 * method that the rune's namespace calls, and itself call RuneCircleCore.Upsert. RunAll first runs
 * ScanCalls, which builds a map of called methods keyed by namespace and also refills the per-type
 * map s_typeCalls. CircleOk reads s_typeCalls, so it is only meaningful after that scan. Each
 * result is reported through the caller's check callback, and RunAll returns the sum of its return
 * values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

namespace MagiaRuniczna
{
    // Sprawdza, czy każda runa ma bramki wejścia (LPM, E, kółko, Księga) i czy jej krąg E się zgłasza.
    internal static class MagiaRuneGateCheck
    {
        // Wywołania MagiaBookAccess, które liczą się jako blokada Księgi.
        static readonly string[] s_bookGates = { "InHandForInput", "IsBookEquipped", "IsBookActingAs" };

        /// <summary>
        /// Ns is the namespace of the rune's code. Lmb and UseE demand registration with
        /// MagiaControlsGate and MagiaUseArbiter. Wheel is a filter name looked up in
        /// MagiaScrollLatch. Circle, Spawn and Kind are given together: the circle type's simple
        /// name, its static spawn method, and a RuneCircleCore.CircleKind member name.
        /// </summary>
        sealed class Spec
        {
            public string Ns, Name, Circle, Spawn, Kind, Wheel;
            public bool Lmb, UseE;
            public Spec(string ns, string name, bool lmb, bool useE,
                        string wheel = null, string circle = null, string spawn = null, string kind = null)
            {
                Ns = ns; Name = name; Lmb = lmb; UseE = useE;
                Wheel = wheel; Circle = circle; Spawn = spawn; Kind = kind;
            }
        }

        static readonly Spec[] s_specs =
        {
            new Spec("RuneOfAlgiz",       "Algiz",      true,  false, "RuneOfAlgiz.CameraZoomBlock"),
            new Spec("RuneOfAnsuz",       "Ansuz",      true,  true,  "RuneOfAnsuz.AnsuzWheelBlock"),
            new Spec("RuneOfCalming",     "Wunjo",      true,  false, "RuneOfCalming.CalmingWheelBlock", "CalmCircle", "Spawn", "Wunjo"),
            new Spec("RuneOfDagaz",       "Dagaz",      false, false),
            new Spec("RuneOfDanceMacabre","Hagalaz",    true,  false, "RuneOfDanceMacabre.CameraZoomBlock"),
            new Spec("RuneOfEhwaz",       "Ehwaz",      false, false),
            new Spec("RuneOfEihwaz",      "Eihwaz",     true,  false),
            new Spec("RuneOfFehu",        "Fehu",       true,  false, null, "WorkZone", "TrySpawn", "Fehu"),
            new Spec("RuneOfGebo",        "Gebo",       false, false),
            new Spec("RuneOfHealing",     "Berkano",    true,  false, null, "HealZone", "Spawn", "Berkano"),
            new Spec("RuneOfIngwaz",      "Ingwaz",     false, false, "RuneOfIngwaz.IngwazWheelBlock"),
            new Spec("RuneOfIsaz",        "Isaz",       true,  true),
            new Spec("RuneOfJeran",       "Jeran",      true,  false, null, "GrowthZone", "Spawn", "Jeran"),
            new Spec("RuneOfKenaz",       "Kenaz",      true,  false, null, "FireZone",   "Spawn", "Kenaz"),
            new Spec("RuneOfLaguz",       "Laguz",      false, false, "RuneOfLaguz.LaguzWheelBlock"),
            new Spec("RuneOfLight",       "Sowilo",     true,  true,  "RuneOfLight.CameraZoomBlock", "RuneLight", "Spawn627", "Light"),
            new Spec("RuneOfMannaz",      "Mannaz",     true,  false, "RuneOfMannaz.MannazWheelBlock"),
            new Spec("RuneOfNaudiz",      "Naudiz",     true,  false, "RuneOfNaudiz.NaudizWheelBlock"),
            new Spec("RuneOfPertho",      "Pertho",     false, false),
            new Spec("RuneOfRaidho",      "Raidho",     true,  true,  "RuneOfRaidho.RaidhoWheelBlock"),
            new Spec("RuneOfShelter",     "Othala",     true,  false, "RuneOfShelter.ShelterWheelBlock", "ShelterZone", "Spawn", "Shelter"),
            new Spec("RuneOfThurisaz",    "Thurisaz",   true,  false, "RuneOfThurisaz.ThurisazWheelBlock", "PressureWall", "Spawn", "Thurisaz"),
            new Spec("RuneOfTiwaz",       "Tiwaz",      true,  false, null, "SealZone",   "Spawn", "Tiwaz"),
            new Spec("RuneOfUruz",        "Uruz",       true,  false),
        };

        /// <summary>
        /// Opcode lookup tables filled by the static constructor. One-byte opcodes are keyed by
        /// their only byte, and two-byte opcodes by the byte that follows the 0xFE prefix.
        /// </summary>
        static readonly Dictionary<byte, OpCode> s_one = new Dictionary<byte, OpCode>();
        static readonly Dictionary<byte, OpCode> s_two = new Dictionary<byte, OpCode>();

        static MagiaRuneGateCheck()
        {
            foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                object o = f.GetValue(null);
                if (!(o is OpCode)) continue;
                OpCode oc = (OpCode)o;
                // For a two-byte opcode the low byte of Value is its second byte. For example, an
                // opcode whose Value is 0xFE01 is stored under 0x01 in s_two.
                ushort v = (ushort)oc.Value;
                if (oc.Size == 1) s_one[(byte)v] = oc;
                else s_two[(byte)(v & 0xFF)] = oc;
            }
        }

        internal static int RunAll(StringBuilder sb, Func<string, bool, StringBuilder, int> check)
        {
            int fails = 0;

            Dictionary<string, HashSet<string>> nsCalls;
            // If the scan itself throws, the run reports one failed check and stops, because none
            // of the per-rune checks could be judged without call data.
            try { nsCalls = ScanCalls(typeof(MagiaRuneGateCheck).Assembly); }
            catch (Exception ex) { return check("Runy: skan wywołań (" + ex.GetType().Name + ")", false, sb); }

            // Wlewanie E działa też bez Księgi, więc sprawdzane jest tylko, że jest w arbitrze E.
            fails += check("Wspólne: wlewanie E (MagiaCirclePour) w arbitrze E — działa też bez Księgi (wyjątek 0.36.141)",
                MagiaUseArbiter.Has("MagiaCirclePour"), sb);

            foreach (Spec s in s_specs)
            {
                List<string> miss = new List<string>();

                HashSet<string> calls;
                // A namespace that is absent from the map had no types with methods scanned, and
                // this counts as missing rune code.
                nsCalls.TryGetValue(s.Ns, out calls);
                if (calls == null) miss.Add("brak kodu runy");

                if (s.Lmb && !MagiaControlsGate.Has(s.Ns)) miss.Add("LPM nie w MagiaControlsGate");
                if (s.UseE && !MagiaUseArbiter.Has(s.Ns)) miss.Add("E nie w MagiaUseArbiter");
                if (s.Wheel != null && !MagiaScrollLatch.HasFilter(s.Wheel)) miss.Add("kółko nie w MagiaScrollLatch");

                bool book = false;
                // The book check is applied to every rune, whatever its other flags. Keys compare
                // by declaring type and method name, so any overload of these methods counts.
                if (calls != null)
                    foreach (string m in s_bookGates)
                        if (calls.Contains("MagiaRuniczna.MagiaBookAccess::" + m)) book = true;
                if (!book) miss.Add("brak blokady Księgi");

                // The calls for this rune's namespace go in as CircleOk's HashSet parameter, and
                // the whole map goes in as its dictionary parameter.
                if (s.Circle != null) CircleOk(s, calls, nsCalls, miss);

                string desc = "LPM " + (s.Lmb ? "tak" : "–")
                            + ", E " + (s.UseE ? "tak" : "–")
                            + ", kółko " + (s.Wheel != null ? "tak" : "–")
                            + ", Księga"
                            + ", krąg E " + (s.Circle != null ? s.Circle : "–");
                // The text always lists the rune's expected gates, and any missing items are
                // appended. The check passes only when miss is empty.
                fails += check("Runa " + s.Name + ": " + desc
                    + (miss.Count == 0 ? "" : " — BŁĄD: " + string.Join(", ", miss.ToArray())),
                    miss.Count == 0, sb);
            }

            return fails;
        }

        /// <summary>
        /// Missing pieces are reported by adding text to miss. A missing type, an unknown kind or a
        /// missing spawn method ends the check early, so the later checks, which depend on them,
        /// add no extra messages.
        /// </summary>
        static void CircleOk(Spec s, HashSet<string> nsCalls, Dictionary<string, HashSet<string>> calls, List<string> miss)
        {
            // Given the name Ns.Circle, GetType finds only a top-level type. Its FullName
            // therefore matches the root-type keys that ScanCalls writes into s_typeCalls.
            Type t = typeof(MagiaRuneGateCheck).Assembly.GetType(s.Ns + "." + s.Circle);
            if (t == null) { miss.Add("brak typu kręgu " + s.Circle); return; }

            object kind;
            try { kind = Enum.Parse(typeof(RuneCircleCore.CircleKind), s.Kind); }
            catch (Exception ex) { MagiaLog.Site("MagiaRuneGateCheck.L83", ex);
                miss.Add("brak rodzaju kręgu " + s.Kind); return; }
            // A circle kind whose colour has zero alpha is treated as having no colour registered.
            try { if (RuneCircleCore.ColorFor((RuneCircleCore.CircleKind)kind).a <= 0f) miss.Add("brak barwy kręgu"); }
            catch (Exception ex) { MagiaLog.Site("MagiaRuneGateCheck.L84", ex);
                miss.Add("RuneCircleCore.ColorFor"); }

            // The spawn method must be static, whether public or not. An instance method with that
            // name is not found.
            if (t.GetMethod(s.Spawn, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null)
                { miss.Add("brak " + s.Circle + "." + s.Spawn); return; }
            // This checks that the rune's own namespace calls the spawn method, by the same
            // type::name key format that ScanCalls builds.
            if (nsCalls == null || !nsCalls.Contains(t.FullName + "::" + s.Spawn))
                miss.Add("rzucający nie woła " + s.Circle + "." + s.Spawn);

            HashSet<string> tc;
            // The root-type entry also collects calls made from the circle's nested types, so an
            // Upsert call inside one of them still counts.
            if (!s_typeCalls.TryGetValue(t.FullName, out tc) || !tc.Contains("MagiaRuniczna.RuneCircleCore::Upsert"))
                miss.Add(s.Circle + " nie zgłasza się do RuneCircleCore");
        }

        // Rozmiar operandu instrukcji IL w bajtach; -1, gdy tablica skoków wychodzi poza kod.
        internal static int OperandSize(OpCode oc, byte[] il, int at)
        {
            // The size is read from the operand type alone. Only InlineSwitch needs the bytes,
            // because its size depends on the target count stored at the operand start.
            switch (oc.OperandType)
            {
                case OperandType.InlineNone:   return 0;
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar: return 1;
                case OperandType.InlineVar:    return 2;
                case OperandType.InlineI8:
                case OperandType.InlineR:      return 8;
                case OperandType.InlineSwitch:
                    if (at + 4 > il.Length) return -1;
                    // A switch operand is a 4-byte count N followed by N 4-byte targets, so three
                    // targets give 4 + 12 = 16 bytes.
                    return 4 + 4 * BitConverter.ToInt32(il, at);
                // The remaining operand types, including ShortInlineR, InlineI, InlineBrTarget and
                // InlineSig, are 4 bytes.
                default:                       return 4; // wszystkie Inline*Tok: token 4 bajty
            }
        }

        // Wywołania tokenowe (call/callvirt/newobj) z IL każdej metody, zebrane wg namespace'u.
        // Te same wywołania trafiają do s_typeCalls per klasa najwyższego poziomu: CircleOk czyta stąd,
        // czy sam typ kręgu zgłasza się do rejestru.
        static readonly Dictionary<string, HashSet<string>> s_typeCalls = new Dictionary<string, HashSet<string>>();

        static Dictionary<string, HashSet<string>> ScanCalls(System.Reflection.Assembly asm)
        {
            Dictionary<string, HashSet<string>> map = new Dictionary<string, HashSet<string>>();
            // The map is cleared first so that a repeated run does not keep calls from an earlier
            // scan.
            s_typeCalls.Clear();
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types; }

            foreach (Type t in types)
            {
                // Types without a namespace are ignored, so they cannot affect any rune's call
                // set.
                if (t == null || string.IsNullOrEmpty(t.Namespace)) continue;
                Type root = t;
                while (root.DeclaringType != null) root = root.DeclaringType;

                HashSet<string> set;
                if (!map.TryGetValue(t.Namespace, out set)) map[t.Namespace] = set = new HashSet<string>();
                HashSet<string> tset;
                if (!s_typeCalls.TryGetValue(root.FullName, out tset)) s_typeCalls[root.FullName] = tset = new HashSet<string>();

                List<MethodBase> ms = new List<MethodBase>();
                try
                {
                    // DeclaredOnly keeps inherited members from being scanned again under every
                    // derived type.
                    ms.AddRange(t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly));
                    ms.AddRange(t.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly));
                }
                catch (Exception ex) { MagiaLog.Site("MagiaRuneGateCheck.L131", ex); continue; }

                foreach (MethodBase m in ms)
                {
                    byte[] il = null;
                    try { MethodBody b = m.GetMethodBody(); if (b != null) il = b.GetILAsByteArray(); }
                    catch (Exception ex) { MagiaLog.Site("MagiaRuneGateCheck.ScanCalls#1", ex); }
                    // Methods without a body, such as abstract or extern ones, have no IL and add
                    // no calls.
                    if (il == null) continue;

                    int i = 0;
                    while (i < il.Length)
                    {
                        OpCode oc;
                        // The 0xFE prefix marks a two-byte opcode. An unknown byte stops decoding
                        // of this method, but calls already found are kept.
                        if (il[i] == 0xFE && i + 1 < il.Length)
                        {
                            if (!s_two.TryGetValue(il[i + 1], out oc)) break;
                            i += 2;
                        }
                        else
                        {
                            if (!s_one.TryGetValue(il[i], out oc)) break;
                            i++;
                        }
                        int operand = OperandSize(oc, il, i);
                        // An operand that runs past the end of the IL also stops decoding, so the
                        // token read below never goes out of bounds.
                        if (operand < 0 || i + operand > il.Length) break;

                        if ((oc.Value == OpCodes.Call.Value || oc.Value == OpCodes.Callvirt.Value || oc.Value == OpCodes.Newobj.Value)
                            && operand == 4)
                        {
                            int tok = BitConverter.ToInt32(il, i);
                            try
                            {
                                // The generic arguments of the type and the method are passed, so
                                // that tokens referring to generic members can resolve. A token
                                // that fails to resolve is logged and skipped.
                                MethodBase r = m.Module.ResolveMethod(tok,
                                    t.IsGenericType ? t.GetGenericArguments() : null,
                                    m.IsGenericMethod ? m.GetGenericArguments() : null);
                                if (r != null && r.DeclaringType != null)
                                {
                                    // The key is the declaring type's full name, then "::", then
                                    // the method name. Constructors called by newobj appear under
                                    // their constructor name.
                                    string key = r.DeclaringType.FullName + "::" + r.Name;
                                    set.Add(key);
                                    tset.Add(key);
                                }
                            }
                            catch (Exception ex) { MagiaLog.Site("MagiaRuneGateCheck.ScanCalls#2", ex); }
                        }
                        // The decoder moves past the operand whether or not it was a call, so it
                        // stays aligned on the next opcode.
                        i += operand;
                    }
                }
            }
            return map;
        }
    }
}
