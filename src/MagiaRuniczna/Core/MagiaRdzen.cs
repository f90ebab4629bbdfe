using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna.Core
{
    // ===================================================================
    // MrLog
    // -------------------------------------------------------------------
    // CEL:      jedno miejsce logowania rdzenia – wpisy oznaczone
    //           „[Rdzeń/obszar]”, przez MagiaLog albo log wtyczki.
    // JAK:      cienka nakładka na MagiaLog.Once / Site i ManualLogSource.
    // -------------------------------------------------------------------
    // ZALEŻNOŚCI: MagiaLog, BepInEx.
    // ===================================================================
    internal static class MrLog
    {
        /// <summary>
        /// Counts every Warn call for the session; Info and Once never touch it, so it measures
        /// warnings only.
        /// </summary>
        internal static int Warnings;

        public static void Info(string area, string msg)
        {
            Write(LogLevel.Message, area, msg);
        }

        public static void Warn(string area, string msg)
        {
            // Counted before Write, so a warning still counts when the plugin log is not yet
            // available and nothing is printed.
            Warnings++;
            Write(LogLevel.Warning, area, msg);
        }

        /// <summary>Komunikat jeden jedyny raz w sesji – „spec nie wczytany” nie zaśmieca logu każdą klatką.</summary>
        public static void Once(string area, string key, string msg)
        {
            // The key joins area and key, so the same key under two areas logs twice; the message
            // text is not part of the key.
            MagiaLog.Once("rdzen." + area + "." + key, "[Rdzeń/" + area + "] " + msg, LogLevel.Message);
        }

        public static void Error(string area, string site, Exception e)
        {
            MagiaLog.Site("Rdzeń/" + area + "." + site, e);
        }

        /// <summary>Uruchamia <paramref name="a"/> i przechwytuje wyjątek – zwraca czy się udało.</summary>
        public static bool Guard(string area, string site, Action a)
        {
            // A null action counts as a failure, so callers that count successes do not count it.
            if (a == null) return false;
            try
            {
                a();
                return true;
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed; callers only see false and must decide
                // themselves whether to stop.
                Error(area, site, e);
                return false;
            }
        }

        private static void Write(LogLevel level, string area, string msg)
        {
            ManualLogSource log = MagiaRunicznaPlugin.Log;
            // Before the plugin has set its log, Info and Warn messages are silently dropped.
            if (log == null) return;
            log.Log(level, "[Rdzeń/" + area + "] " + msg);
        }
    }

    // ===================================================================
    // MrStack  –  SKŁADANIE TEJ SAMEJ MOCY Z RÓŻNYCH ŹRÓDEŁ
    // -------------------------------------------------------------------
    // CEL:      ta sama moc na jednym celu z kilku źródeł nie może się
    //           zwyczajnie sumować. Każde źródło dostaje swój udział w
    //           max(źródła) × StackMultiplier(n).
    // TTL:      wpis żyje „Window” sekund od ostatniego odświeżenia; co
    //           30 s sprzątane są cele bez żywych wpisów.
    // -------------------------------------------------------------------
    // ZALEŻNOŚCI: MrDamage.StackMultiplier.
    // ===================================================================
    internal sealed class MrStack
    {
        private readonly Dictionary<string, Dictionary<string, Entry>> _byTarget =
            new Dictionary<string, Dictionary<string, Entry>>(StringComparer.Ordinal);

        private float _nextSweep;

        /// <summary>Ile sekund wpis żyje bez odświeżenia.</summary>
        public float Window = 1.5f;

        /// <summary>
        /// Runs at most once every 30 s of the supplied clock; between sweeps, targets with only
        /// expired entries stay in memory.
        /// </summary>
        private void Sweep(float now)
        {
            if (now < _nextSweep) return;
            // The next sweep time is set before the scan, so an exception in the loop would not
            // cause a retry every call.
            _nextSweep = now + 30f;
            // Keys are gathered first because removing from a dictionary while enumerating it
            // throws.
            List<string> deadTargets = new List<string>();
            foreach (KeyValuePair<string, Dictionary<string, Entry>> kv in _byTarget)
            {
                bool anyAlive = false;
                foreach (Entry e in kv.Value.Values)
                    if (now - e.Time <= Window)
                    {
                        anyAlive = true;
                        break;
                    }

                if (!anyAlive)
                    deadTargets.Add(kv.Key);
            }

            foreach (string k in deadTargets)
                _byTarget.Remove(k);
        }

        /// <summary>
        /// Includes targets whose entries have all expired but that no sweep has removed yet.
        /// </summary>
        internal int Targets => _byTarget.Count;

        /// <summary>Mnożnik dla źródła <paramref name="source"/> patrząc na WSZYSTKIE wpisy celu – swój i cudze.</summary>
        public float Share(string target, string source, float rate, float now)
        {
            // A zero or negative rate is never recorded, so it cannot lower another source's share
            // or join the count n.
            if (rate <= 0f || string.IsNullOrEmpty(target) || string.IsNullOrEmpty(source)) return 0f;
            // The sweep can remove other targets only; this target gets its entry again straight
            // after.
            Sweep(now);

            Dictionary<string, Entry> srcs;
            if (!_byTarget.TryGetValue(target, out srcs))
            {
                srcs = new Dictionary<string, Entry>(StringComparer.Ordinal);
                _byTarget[target] = srcs;
            }

            Entry my;
            if (!srcs.TryGetValue(source, out my))
            {
                my = new Entry();
                srcs[source] = my;
            }

            // The caller's own entry is refreshed before the scan, so it is always alive and
            // counted once, and n is at least 1.
            my.Rate = rate;
            my.Time = now;

            // max i suma (po odświeżeniu – tego samego źródła nie liczy podwójnie).
            float max = 0f, sum = 0f;
            int n = 0;
            List<string> stale = new List<string>();
            foreach (KeyValuePair<string, Entry> kv in srcs)
            {
                // Stale entries from other sources are dropped here, so they no longer raise max
                // or n.
                if (now - kv.Value.Time > Window)
                {
                    stale.Add(kv.Key);
                    continue;
                }

                n++;
                sum += kv.Value.Rate;
                if (kv.Value.Rate > max) max = kv.Value.Rate;
            }

            foreach (string k in stale)
                srcs.Remove(k);

            // Unreachable with a positive rate, since the caller's own rate is always in the sum;
            // kept as a guard against dividing by zero.
            if (sum <= 0f) return 0f;

            // Udział tego źródła w max × StackMultiplier(n), proporcjonalny do jego siły.
            return max * MrDamage.StackMultiplier(n) * rate / sum;
        }

        /// <summary>Czyści cel (śmierć, wyjście z poziomu).</summary>
        public void Forget(string target)
        {
            // A null target is ignored because Dictionary.Remove throws on a null key.
            if (target != null) _byTarget.Remove(target);
        }

        private sealed class Entry
        {
            public float Rate;
            public float Time;
        }
    }

    // ===================================================================
    // MrEffects  –  WSPÓLNY ZAPIS USKUTECZNIENIA EFEKTU
    // -------------------------------------------------------------------
    // CEL:      jedno miejsce, gdzie efekt dochodzi do silnika:
    //           paczka → HitData → Character.Damage, w try/catch.
    //           Runy mają tylko policzyć, CO i KIEDY.
    // PACZKA:   obrażenia natychmiastowe, dodatkowy ogień, odrzut,
    //           poziom narzędzia i źródło (do logu).
    // -------------------------------------------------------------------
    // ZALEŻNOŚCI: MrLog.
    // ===================================================================
    internal sealed class MrPacket
    {
        public HitData.DamageTypes Instant;
        public float BurnFire;
        public float Push;
        public short ToolTier;
        /// <summary>
        /// Defaults to "?" so the Guard site name stays readable when the rune sets no source.
        /// </summary>
        public string Source = "?";    // która Runa to policzyła (głównie do logu).
    }

    internal static class MrEffects
    {
        /// <summary>Ile paczek doszło do celu bez wyjątku.</summary>
        internal static int Applied;

        /// <summary>Zamienia paczkę na HitData.</summary>
        public static HitData BuildHit(MrPacket p, Vector3 point, Vector3 dir)
        {
            HitData hit = new HitData();
            // HitData.DamageTypes is a struct, so this copies it; adding burn fire below does not
            // change p.Instant.
            hit.m_damage = p.Instant;

            // Dodatkowy ogień idzie na ten sam m_fire co obrażenia natychmiastowe.
            if (p.BurnFire > 0f)
                hit.m_damage.m_fire += p.BurnFire;

            hit.m_pushForce = p.Push;
            hit.m_toolTier = p.ToolTier;
            hit.m_point = point;
            hit.m_dir = dir;
            return hit;
        }

        /// <summary>
        /// Wysyła paczkę do celu. Zwraca czy uderzenie przeszło bez wyjątku –
        /// <c>false</c> = brak celu, cel martwy albo błąd.
        /// </summary>
        public static bool Apply(Character target, Character attacker, MrPacket p)
        {
            // A dead target returns false before any damage, so Applied counts only hits sent to
            // living targets.
            if (target == null || p == null || target.IsDead()) return false;

            bool ok = MrLog.Guard("Efekt", "Apply." + p.Source, delegate
            {
                Vector3 pt = target.GetCenterPoint();
                // With no attacker the hit points straight up, which gives a defined knockback
                // direction.
                Vector3 dir = attacker != null ? (pt - attacker.transform.position).normalized : Vector3.up;
                HitData hit = BuildHit(p, pt, dir);
                // The attacker is set only when present, so a hit without an attacker carries no
                // attacker.
                if (attacker != null) hit.SetAttacker(attacker);
                target.Damage(hit);
            });

            // True only means Damage threw no exception; the target may still have blocked or
            // resisted the hit.
            if (ok) Applied++;
            return ok;
        }

        /// <summary>Maksymalne zdrowie celu – do efektów liczonych w procentach.</summary>
        public static float MaxHp(Character c)
        {
            return c != null ? c.GetMaxHealth() : 0f;
        }

        public static bool Boss(Character c)
        {
            return c != null && c.IsBoss();
        }
    }

    // ===================================================================
    // MrMigrate  –  MIGRACJA WERSJI ZAPISU
    // -------------------------------------------------------------------
    // CEL:      dane stawiane w świecie zostają w ŚWIECIE, a mod zmienia
    //           się co wydanie. Każdy rodzaj danych ma kroki from → from+1,
    //           a wersja zapisu siedzi w polu „MR_Schema”.
    // PAKIET:   IMrData – minimalny dostęp do danych. Ma w sobie TYLKO to,
    //           czego migracji potrzeba, więc da się ją sprawdzać na
    //           słowniku (MrDictData) bez silnika gry.
    // -------------------------------------------------------------------
    // ZALEŻNOŚCI: MrLog, MrOwnership.
    // ===================================================================
    internal interface IMrData
    {
        bool Has(string key);
        int GetInt(string key, int fallback);
        void SetInt(string key, int value);
        float GetFloat(string key, float fallback);
        void SetFloat(string key, float value);
        string GetString(string key, string fallback);
        void SetString(string key, string value);
    }

    /// <summary>Tester: słownik zamiast ZDO. Liczby w „R" – round-trip odzyskuje BIT W BIT.</summary>
    internal sealed class MrDictData : IMrData
    {
        public readonly Dictionary<string, string> Map;

        public MrDictData(Dictionary<string, string> map)
        {
            // A null map gets a fresh empty one, so the tester never fails on a null dictionary.
            Map = map ?? new Dictionary<string, string>();
        }

        public bool Has(string key) { return Map.ContainsKey(key); }

        public int GetInt(string key, int fallback)
        {
            string s;
            int v;
            // A value that is missing or not an integer gives the fallback, the same for both
            // cases.
            return Map.TryGetValue(key, out s)
                && int.TryParse(s, System.Globalization.NumberStyles.Integer,
                       System.Globalization.CultureInfo.InvariantCulture, out v)
                ? v : fallback;
        }

        public void SetInt(string key, int value)
        {
            Map[key] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public float GetFloat(string key, float fallback)
        {
            string s;
            float v;
            return Map.TryGetValue(key, out s)
                && float.TryParse(s, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out v)
                ? v : fallback;
        }

        public void SetFloat(string key, float value)
        {
            // "R" keeps the float exact, so writing and reading it back returns the same bits.
            Map[key] = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        public string GetString(string key, string fallback)
        {
            string v;
            return Map.TryGetValue(key, out v) ? v : fallback;
        }

        /// <summary>
        /// Null is stored as an empty string, matching MrZdoData.SetString.
        /// </summary>
        public void SetString(string key, string value) { Map[key] = value ?? ""; }
    }

    /// <summary>ZDO Valheim.</summary>
    internal sealed class MrZdoData : IMrData
    {
        private readonly ZDO _z;

        // Sentinel „pola nie ma” – nigdy nie wchodzi w zapis, służy tylko do zapytań.
        private const string Probe = "\u0001brak";

        public MrZdoData(ZDO z) { _z = z; }

        public bool Has(string key)
        {
            // The ZDO keeps separate strings, floats and ints under one name, so Has checks all
            // three. Each probe uses a fallback a real value is unlikely to hold, so a stored int
            // of int.MinValue reads as missing.
            return _z.GetString(key, Probe) != Probe
                || !float.IsNaN(_z.GetFloat(key, float.NaN))
                || _z.GetInt(key, int.MinValue) != int.MinValue;
        }

        public int GetInt(string key, int fallback) { return _z.GetInt(key, fallback); }
        public void SetInt(string key, int value) { _z.Set(key, value); }
        public float GetFloat(string key, float fallback) { return _z.GetFloat(key, fallback); }
        public void SetFloat(string key, float value) { _z.Set(key, value); }
        public string GetString(string key, string fallback) { return _z.GetString(key, fallback); }
        public void SetString(string key, string value) { _z.Set(key, value ?? ""); }
    }

    internal static class MrMigrate
    {
        private sealed class Step
        {
            public int From;
            public string Name;
            public Action<IMrData> Run;
        }

        private static readonly Dictionary<string, List<Step>> s_steps =
            new Dictionary<string, List<Step>>(StringComparer.Ordinal);

        internal static int Migrated;
        internal static int Failed;

        /// <summary>Rejestruje krok przejścia <paramref name="from"/> → from+1. Kolejnościowo – sortuje sam.</summary>
        public static void Register(string kind, int from, string name, Action<IMrData> run)
        {
            List<Step> list;
            if (!s_steps.TryGetValue(kind, out list))
            {
                list = new List<Step>();
                s_steps[kind] = list;
            }

            foreach (Step s in list)
            {
                if (s.From == from)
                {
                    MrLog.Warn("Migracja", kind + ": krok z wersji " + from + " już jest – pomijam " + name);
                    return;
                }
            }

            list.Add(new Step { From = from, Name = name, Run = run });
            // Sorting on each add lets Run walk steps in one forward pass whatever order they were
            // registered in.
            list.Sort(delegate(Step a, Step b) { return a.From.CompareTo(b.From); });
        }

        /// <summary>Wersja po ostatnim zarejestrowanym kroku (0 = brak kroków).</summary>
        public static int Latest(string kind)
        {
            List<Step> list;
            // Example: steps from 0, 1, 2 give Latest = 3. A gap does not lower this value.
            return s_steps.TryGetValue(kind, out list) && list.Count > 0 ? list[list.Count - 1].From + 1 : 0;
        }

        /// <summary>
        /// Doprowadza dane do wersji aktualnej – krok po kroku, kolejno.
        /// Brak kroku = koniec (dziura w historii, nie pętlimy). Zwraca wersję po biegu.
        /// </summary>
        public static int Run(string kind, IMrData d)
        {
            if (d == null) return 0;
            // Data with no MR_Schema field counts as version 0 and runs from the first step.
            int ver = d.GetInt("MR_Schema", 0);

            List<Step> list;
            if (!s_steps.TryGetValue(kind, out list)) return ver;

            foreach (Step s in list)
            {
                // Because the list is sorted, one pass chains 0→1→2. A missing step stops the
                // chain, since no later From matches ver.
                if (s.From != ver) continue;
                Step cur = s;
                // cur is copied so the delegate keeps this step and not the loop variable.
                if (!MrLog.Guard("Migracja", kind + "." + cur.Name, delegate { cur.Run(d); }))
                {
                    Failed++;
                    // Earlier steps stay written, with MR_Schema at the last good version, so the
                    // failed step runs again next time.
                    return ver;       // nie skacze w pustkę – co zostało, zostało
                }

                ver = cur.From + 1;
                // The version is saved after every step, so a later failure does not repeat steps
                // that already succeeded.
                d.SetInt("MR_Schema", ver);
                Migrated++;
            }

            return ver;
        }

        /// <summary>Migracja obiektu w świecie – tylko u właściciela; inaczej -1.</summary>
        public static int RunOwned(string kind, ZNetView nv)
        {
            // -1 means not run on this client; only the owner writes the ZDO, so two clients never
            // migrate one object.
            return MrOwnership.Simulates(nv) ? Run(kind, new MrZdoData(nv.GetZDO())) : -1;
        }
    }

    // ===================================================================
    // MrNet  –  KANAŁ SIECIOWY RDZENIA
    // -------------------------------------------------------------------
    // CEL:      jedno routed RPC „MR_Rdzen” dla wszystkich wiadomości
    //           rdzenia; odbiorcy rejestrują się po typie (On).
    // FORMAT:   pakiet [wersja][typ][ładunek]. Wersja pierwsza – klient
    //           z inną wersją moda ma to WIDZIEĆ w logu, a nie zgadywać,
    //           co dostał.
    // SERWER:   na dedykowanym kanał nie jest rejestrowany.
    // -------------------------------------------------------------------
    // ZALEŻNOŚCI: MrLog, MagiaLog.
    // ===================================================================
    internal static class MrNet
    {
        public const string Rpc = "MR_Rdzen";
        public const byte Protocol = 1;

        private static readonly Dictionary<ushort, Action<long, ZPackage>> s_handlers =
            new Dictionary<ushort, Action<long, ZPackage>>();

        /// <summary>
        /// Compared by reference, so a new ZRoutedRpc after leaving and rejoining a world is
        /// registered again.
        /// </summary>
        private static ZRoutedRpc s_registeredOn;

        internal static int Received;
        internal static int Sent;
        /// <summary>Pakiety z innym protokołem albo nieznanym typem.</summary>
        internal static int Rejected;

        /// <summary>Rejestruje obsługę typu wiadomości – raz na typ.</summary>
        public static void On(ushort type, Action<long, ZPackage> handler)
        {
            if (handler == null) return;
            // The first handler for a type stays; a second registration is ignored with a warning.
            if (s_handlers.ContainsKey(type))
            {
                MrLog.Warn("Sieć", "typ " + type + " zarejestrowany drugi raz – pomijam");
                return;
            }

            s_handlers[type] = handler;
        }

        /// <summary>Pilnuje obiektu RPC: każda nowa instancja (wyjście→powrót) wymaga ponownej rejestracji.</summary>
        public static void Tick()
        {
            ZRoutedRpc inst = ZRoutedRpc.instance;
            if (inst == null || inst == s_registeredOn) return;

            // Na serwerze dedykowanym nie rejestrujemy odbiorcy.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                // Marked as handled so the dedicated server does not check again every tick until
                // a new instance appears.
                s_registeredOn = inst;
                return;
            }

            // Set before Register, so a failed registration is not retried on this instance.
            s_registeredOn = inst;
            MrLog.Guard("Sieć", "Register", delegate
            {
                inst.Register<ZPackage>(Rpc, Receive);
            });
            MrLog.Info("Sieć", "kanał MR_Rdzen gotowy (protokół " + Protocol + ")");
        }

        public static ZPackage Encode(ushort type, ZPackage payload)
        {
            ZPackage outer = new ZPackage();
            outer.Write(Protocol);
            // The type is written as an int, 4 bytes, because a ushort does not fit the
            // single-byte protocol field.
            outer.Write((int)type);      // typ jako int – ushort nie mieści się w bajcie.
            outer.Write(payload ?? new ZPackage());
            return outer;
        }

        /// <summary>Rozpakowuje [wersja][typ][ładunek]; inny protokół albo zły typ ⇒ false.</summary>
        public static bool Decode(ZPackage pkg, out ushort type, out ZPackage payload)
        {
            type = 0;
            payload = null;
            if (pkg == null) return false;

            // Reading starts from position 0 in case the package was read before.
            pkg.SetPos(0);

            // The version is read first, so a package from a different protocol is rejected before
            // its type is read.
            byte ver = pkg.ReadByte();
            if (ver != Protocol) return false;       // inny protokół: nie zgadujemy

            int t = pkg.ReadInt();
            // An int outside 0..65535 cannot come from Encode, so the packet is rejected and not
            // cut down to a ushort.
            if (t < 0 || t > ushort.MaxValue) return false;

            type = (ushort)t;
            payload = pkg.ReadPackage();
            return true;
        }

        /// <summary>Wysyła do WSZYSTKICH.</summary>
        public static void SendAll(ushort type, ZPackage payload)
        {
            // Peer 0 is how ZRoutedRpc addresses everyone.
            Send(0L, type, payload);
        }

        /// <summary>peer = 0 → wszyscy; inaczej tylko wskazany peer.</summary>
        public static void Send(long peer, ushort type, ZPackage payload)
        {
            ZRoutedRpc inst = ZRoutedRpc.instance;
            if (inst == null) return;

            ZPackage pkg = Encode(type, payload);
            if (MrLog.Guard("Sieć", "Send." + type, delegate { inst.InvokeRoutedRPC(peer, Rpc, pkg); }))
                Sent++;
        }

        private static void Receive(long sender, ZPackage pkg)
        {
            ushort type;
            ZPackage payload;
            bool ok = false;

            // The decode runs inside Guard, so a short or broken package that throws is only
            // logged. Because Dispatch runs inside it too, a failed decode of that kind is not
            // counted as Rejected.
            MrLog.Guard("Sieć", "Decode", delegate { ok = Decode(pkg, out type, out payload); Dispatch(sender, ok, type, payload); });
        }

        private static void Dispatch(long sender, bool ok, ushort type, ZPackage payload)
        {
            Action<long, ZPackage> h;
            if (!ok)
            {
                Rejected++;
                // One key covers every sender, so only the first protocol mismatch in a session is
                // logged.
                MagiaLog.Once("rdzen.net.proto",
                    "[Rdzeń/Sieć] wiadomość z innym protokołem od " + sender
                    + " – inny gracz ma inną wersję moda?", LogLevel.Warning);
                return;
            }

            // Nieznany TYP przy znanym protokole – zapis w logu raz na typ.
            if (!s_handlers.TryGetValue(type, out h))
            {
                Rejected++;
                MagiaLog.Once("rdzen.net.typ." + type,
                    "[Rdzeń/Sieć] nieznany typ " + type + " od " + sender,
                    LogLevel.Warning);
                return;
            }

            Received++;
            // Received is counted before the handler runs, so it includes messages whose handler
            // then threw.
            MrLog.Guard("Sieć", "Handle." + type, delegate { h(sender, payload); });
        }
    }

    // ===================================================================
    // MrOwnership  –  PRZEJMOWANIE OBIEKTÓW BEZ WŁAŚCICIELA
    // -------------------------------------------------------------------
    // CEL:      obiekt bez właściciela przejmuje najbliższy gracz (remis
    //           rozstrzyga mniejsze ID gracza), o ile w tym samym miejscu
    //           nie stoi już posiadany bliźniak tego samego rodzaju.
    // BLIŹNIAK: to samo miejsce (0.5 m) i ten sam promień (0.2 m) –
    //           różne promienie to nie bliźniak.
    // SERWER:   na dedykowanym nic nie jest przejmowane ani symulowane.
    // -------------------------------------------------------------------
    // ZALEŻNOŚCI: MrLog, MagiaLog.
    // ===================================================================
    internal static class MrOwnership
    {
        internal sealed class Entry
        {
            public string Kind;
            public ZNetView View;
            public float Radius;
        }

        /// <summary>
        /// Entries stay until Unregister; a destroyed view is skipped by the checks but still kept
        /// in the list.
        /// </summary>
        private static readonly List<Entry> s_all = new List<Entry>();
        internal static int Claims;

        public static Entry Register(string kind, ZNetView nv, float radius)
        {
            Entry e = new Entry { Kind = kind, View = nv, Radius = radius };
            s_all.Add(e);
            return e;
        }

        public static void Unregister(Entry e)
        {
            if (e != null) s_all.Remove(e);
        }

        /// <summary>Twin = to samo miejsce (0.5 m) i ten sam promień (0.2 m → rózne promienie to nie twin).</summary>
        public static bool IsTwin(Vector3 a, Vector3 b, float ra, float rb)
        {
            // Squared distance is compared with 0.5², which avoids a square root. Example: 0.4 m
            // apart with radii 3.0 and 3.15 is a twin; radii 3.0 and 3.3 is not.
            return (a - b).sqrMagnitude < 0.5f * 0.5f && Mathf.Abs(ra - rb) < 0.2f;
        }

        /// <summary>Czysta decyzja przejęcia – bez dostępu do silnika.</summary>
        public static bool ShouldClaim(long owner, bool hasLocalPlayer, bool dedicated,
                                       bool ownedTwin, bool localIsNearest)
        {
            // Every condition must hold; pure input so it can be checked without the engine.
            return owner == 0L && hasLocalPlayer && !dedicated && !ownedTwin && localIsNearest;
        }

        /// <summary>
        /// Czy lokalny gracz jest najbliżej. Przy remisie odległości (0.01 m)
        /// wygrywa mniejsze ID gracza – inaczej każdy uznałby siebie za najbliższego.
        /// </summary>
        public static bool LocalIsNearest(float myDist, long myId,
                                          IList<float> otherDists, IList<long> otherIds)
        {
            for (int i = 0; i < otherDists.Count; i++)
            {
                // A player more than 0.01 m closer always wins.
                if (otherDists[i] < myDist - 0.01f) return false;
                // Within 0.01 m the lower player ID wins, so two clients at the same distance do
                // not both claim.
                if (Mathf.Abs(otherDists[i] - myDist) <= 0.01f && otherIds[i] < myId) return false;
            }

            return true;
        }

        /// <summary>
        /// Który z bliźniaków przegrywa: większe ID użytkownika, a przy równym –
        /// większy numer obiektu.
        /// </summary>
        public static bool IsTwinLoser(long myUser, uint myId, long otherUser, uint otherId)
        {
            // The user ID decides first; the object ID only breaks a tie between objects of the
            // same user.
            if (myUser != otherUser) return myUser > otherUser;
            return myId > otherId;
        }

        /// <summary>Czy ten klient symuluje obiekt: jest jego właścicielem i nie jest serwerem dedykowanym.</summary>
        public static bool Simulates(ZNetView nv)
        {
            // A dedicated server never counts as simulating, even when it owns the object.
            return nv != null && nv.IsValid() && nv.IsOwner()
                && !(ZNet.instance != null && ZNet.instance.IsDedicated());
        }

        /// <summary>
        /// Przejmuje obiekt bez właściciela, jeśli lokalny gracz jest najbliżej
        /// i nie ma posiadanego bliźniaka. Zwraca czy przejęto.
        /// </summary>
        public static bool TryClaim(Entry e)
        {
            if (e == null || e.View == null || !e.View.IsValid()) return false;

            ZDO z = e.View.GetZDO();
            Player me = Player.m_localPlayer;
            bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();

            // These are checked before the costlier twin and distance search; ShouldClaim below
            // sees them again as fixed values.
            if (z == null || z.GetOwner() != 0L || me == null || dedicated) return false;

            Vector3 pos = e.View.transform.position;
            // Another player with an equal or lower ID within 0.01 m, or an owned twin, stops the
            // claim.
            if (!ShouldClaim(z.GetOwner(), true, false, HasOwnedTwin(e), NearestIsMe(pos, me)))
                return false;

            e.View.ClaimOwnership();
            Claims++;
            // Throttled per kind, so many claims of one kind write at most one line per 60 s.
            MagiaLog.Throttled("rdzen.own." + e.Kind,
                "[Rdzeń/Własność] przejęto " + e.Kind + " bez właściciela, promień "
                + e.Radius.ToString("0.0") + " w " + pos.ToString("F1"),
                60f, LogLevel.Message);
            return true;
        }

        private static bool HasOwnedTwin(Entry e)
        {
            Vector3 pos = e.View.transform.position;
            for (int i = 0; i < s_all.Count; i++)
            {
                Entry o = s_all[i];
                // The entry itself and entries of other kinds are skipped, so different kinds
                // never block each other.
                if (o == e || o.Kind != e.Kind || o.View == null || !o.View.IsValid()) continue;

                ZDO z = o.View.GetZDO();
                if (z != null && z.GetOwner() != 0L
                    && IsTwin(pos, o.View.transform.position, e.Radius, o.Radius))
                    return true;
            }

            return false;
        }

        private static bool NearestIsMe(Vector3 pos, Player me)
        {
            List<float> others = new List<float>();
            List<long> ids = new List<long>();

            foreach (Player p in Player.GetAllPlayers())
            {
                // The local player is skipped here and measured separately as myDist.
                if (p == null || p == me) continue;
                others.Add(Vector3.Distance(p.transform.position, pos));
                ids.Add(p.GetPlayerID());
            }

            return LocalIsNearest(Vector3.Distance(me.transform.position, pos),
                                  me.GetPlayerID(), others, ids);
        }
    }
}
