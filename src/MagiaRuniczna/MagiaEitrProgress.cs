using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using MagiaRuniczna.Core;
using UnityEngine;

namespace MagiaRuniczna
// Postęp przez pokonywanie bossów: maska trofeów leżących na ofiarnych kamieniach (prefaby z BossStone).
// Serwer skanuje stopniowo i rozsyła maskę; klient prosi o nią po dołączeniu i sam skanuje załadowane strefy.
{
    public static class MagiaEitrProgress
    {
        // Trofea (PrefabNames) i nazwy bossów do ekranu, indeks = bit maski.
        public static readonly string[] Trophies = { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader" };
        public static readonly string[] Bosses = { "Eikthyr", "Starszy (The Elder)", "Bonemass", "Moder", "Yagluth", "Królowa (The Queen)", "Fader" };

        internal static ConfigEntry<string> RegenSteps;
        internal static ConfigEntry<float> RegenCap;
        internal static ConfigEntry<float> PoolBase;
        internal static ConfigEntry<float> PoolCap;
        internal static ConfigEntry<float> PoolExtra;

        private static int s_serverMask;
        private static int s_localMask;

        internal const string FlowNote = "Eitr gry jak w czystej grze – w trybie przepływu Księga nie dodaje puli ani regeneracji.";

        public static void Bind(ConfigFile cfg)
        {
            RegenSteps = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RegeneracjaKrokiV1", MrSpec.Text("eitr.regenKroki", "2,3,4,5,5,6,7"), bdu(""));
            RegenCap = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "RegeneracjaMaksV2", MrSpec.Num("eitr.regenMaks", 100f),
                bdu("0.39.84 (było 32): górna granica regeneracji z run (na sekundę).", new AcceptableValueRange<float>(0f, 200f)));
            PoolBase = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PulaBazowaV1", MrSpec.Num("eitr.pulaBazowa", 100f),
                bdu("0.36.132: pula eitru z Księgi po trofeum Eikthyra.", new AcceptableValueRange<float>(0f, 1000f)));
            PoolExtra = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PulaDodatkowaV1", MrSpec.Num("eitr.pulaDodatkowa", 0f),
                bdu("0.36.132: dodatkowa pula (miejsce na przyszłe źródła: zjawiska świata, mistrzostwo run). Na razie 0.", new AcceptableValueRange<float>(0f, 1000f)));
            PoolCap = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PulaMaksV2", MrSpec.Num("eitr.pulaMaks", 2000f),
                bdu("0.39.84 (było 600): górna granica puli z run.", new AcceptableValueRange<float>(0f, 2000f)));
        }

        internal static float[] Steps()
        {
            // Mapa domyślna = spec; wartości z konfigu serwera mają pierwszeństwo.
            float[] defSteps = ParseSteps(MrSpec.Text("eitr.regenKroki", "2,3,4,5,5,6,7"), null);
            return ParseSteps(RegenSteps != null ? RegenSteps.Value : "", defSteps);
        }

        internal static float[] ParseSteps(string text, float[] def)
        {
            float[] r = new float[Trophies.Length];
            string[] p = (text ?? "").Split(',');
            for (int i = 0; i < r.Length; i++)
                r[i] = i < p.Length && float.TryParse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                    ? Mathf.Max(0f, v) : (def != null && i < def.Length ? def[i] : 0f);
            return r;
        }

        // Schodkowo wg maski pod limitem; test: suma wszystkich.
        internal static float RegenFor(int mask, float[] steps, float cap, bool test)
        {
            float sum = 0f;
            for (int i = 0; i < steps.Length; i++) if (test || (mask & (1 << i)) != 0) sum += steps[i];
            if (!test && (mask & 1) == 0) return 0f;
            return Mathf.Min(cap, sum);
        }

        internal static float PoolFor(int mask, float baseP, float extra, float cap, bool test)
        {
            if (test) return cap;
            if ((mask & 1) == 0) return 0f;
            return Mathf.Clamp(baseP + extra, 0f, cap);
        }

        // Oba źródła razem: maska z serwera lub ze skanu lokalnego.
        public static int Mask => s_serverMask | s_localMask;
        internal static int LastServerMask => s_serverMask; // maska serwera niezależnie od skanu lokalnego
        public static bool Has(int i) => (Mask & (1 << i)) != 0;
        public static bool TestMode => MagiaBookItem.IsTestMode;
        public static bool Unlocked => TestMode || Has(0);
        public static float Regen() => MagiaEitrPlayer.Effective(TrophyRegen(),
            MagiaEitrPlayer.Get(MagiaEitrPlayer.KRegen), RegenCapV, MagiaEitrPlayer.Enabled, MagiaEitrPlayer.Above);
        public static float Pool() => MagiaEitrPlayer.Effective(TrophyPool(),
            MagiaEitrPlayer.Get(MagiaEitrPlayer.KPool), PoolCapV, MagiaEitrPlayer.Enabled, MagiaEitrPlayer.Above);

        internal static float RegenCapV => RegenCap != null ? RegenCap.Value : MrSpec.Num("eitr.regenMaks", 100f);
        internal static float PoolCapV => PoolCap != null ? PoolCap.Value : MrSpec.Num("eitr.pulaMaks", 2000f);

        public static float TrophyRegen() => RegenFor(Mask, Steps(), RegenCap != null ? RegenCap.Value : MrSpec.Num("eitr.regenMaks", 100f), TestMode);
        public static float TrophyPool() => PoolFor(Mask,
            PoolBase != null ? PoolBase.Value : MrSpec.Num("eitr.pulaBazowa", 100f), PoolExtra != null ? PoolExtra.Value : 0f,
            PoolCap != null ? PoolCap.Value : MrSpec.Num("eitr.pulaMaks", 2000f), TestMode);

        public static int NextMissing()
        {
            for (int i = 0; i < Trophies.Length; i++) if (!Has(i)) return i;
            return -1;
        }

        private static List<string> s_stoneNames; // nazwy prefabów z BossStone obecnych w ZNetScene

        internal static int StoneKinds => s_stoneNames != null ? s_stoneNames.Count : 0; // ile typów kamieni mamy załadowanych (status testowy)

        // Lista prefabów ofiarnych kamieni – wspólna dla skanu jednorazowego i stopniowanego.
        private static void EnsureStonePrefabs()
        {
            if (s_stoneNames != null || ZNetScene.instance == null) return;
            s_stoneNames = new List<string>(); // tylko gdy ZNetScene już jest
            try
            { // znajdź kamienie jako prefaby z BossStone – niezależnie od nazw
                foreach (GameObject gameObject in ZNetScene.instance.m_prefabs)
                    if (gameObject != null && gameObject.GetComponent<BossStone>() != null)
                        s_stoneNames.Add(gameObject.name);
            } catch (Exception ex) { MagiaLog.Site("MagiaEitrProgress.EnsureStonePrefabs#1", ex); }
            if (s_stoneNames.Count == 0) s_stoneNames = null; // brak – spróbuj przy następnym skanie
        }

        // Bufory skanu: ZDO kamieni i hashe przedmiotów na nich leżących.
        private static readonly List<ZDO> s_buf = new List<ZDO>(16);
        private static readonly List<int> s_items = new List<int>(16);
        private static readonly MagiaZdoSlice s_slice = new MagiaZdoSlice { MaxCalls = 256 };

        private static bool s_sliceOn;
        private static bool s_sliceServer;
        private static bool s_sliceEmpty; // brak prefabów lub ZDOMan → jednorazowy pusty wynik
        private static int s_sliceAt;     // indeks bieżącego prefabu kamienia w skanie stopniowanym

        internal static int ScanLoaded()
        {
            EnsureStonePrefabs();
            if (s_stoneNames == null || ZDOMan.instance == null) return 0;
            s_items.Clear();
            foreach (string prefab in s_stoneNames) // każdy prefab po kolei, każdy w pełni
            {
                s_buf.Clear();
                int calls = 0, guard = 0;
                do { } while (guard++ < 256 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, s_buf, ref calls));
                foreach (ZDO z in s_buf) if (z != null && z.IsValid()) s_items.Add(z.GetInt(ZDOVars.s_item));
            }
            return MaskFor(s_items, TrophyHashes());
        }

        // Skan stopniowany (patrz Core/MagiaZdoSlice.cs): prefab po prefabie, rozłożony na wiele klatek.
        private static bool SliceStart(bool server)
        {
            EnsureStonePrefabs();
            s_items.Clear();
            s_sliceAt = 0;
            s_sliceServer = server;
            s_sliceOn = true; s_sliceEmpty = s_stoneNames == null || ZDOMan.instance == null;
            if (s_sliceEmpty) return true;
            if (s_stoneNames.Count == 0) return true;
            s_slice.Start(s_stoneNames[0]);
            return true;
        }

        private static bool SliceStep(out int mask)
        {
            mask = 0;
            if (s_sliceEmpty) { s_sliceOn = false; s_sliceEmpty = false; return true; } // jedna runda z pustą listą
            if (s_stoneNames == null || ZDOMan.instance == null) { s_sliceOn = false; s_slice.Cancel(); return false; }
            if (s_sliceAt < s_stoneNames.Count)
            {
                if (!s_slice.Running) s_slice.Start(s_stoneNames[s_sliceAt]);
                if (!s_slice.Step())
                {
                    if (!s_slice.Running) s_sliceOn = false; // pomocnik odrzucił prefab – koniec skanu
                    return false;
                }
                foreach (ZDO z in s_slice.Result) if (z != null && z.IsValid()) s_items.Add(z.GetInt(ZDOVars.s_item));
                s_sliceAt++;
                if (s_sliceAt < s_stoneNames.Count) { s_slice.Start(s_stoneNames[s_sliceAt]); return false; }
            }
            s_sliceOn = false;
            mask = MaskFor(s_items, TrophyHashes());
            return true;
        }

        // Maska z przedmiotów widzianych na kamieniach – jedna dla skanu jednorazowego i stopniowanego;
        // nieznane przedmioty nie dają bitu.
        internal static int MaskFor(IEnumerable<int> stoneItems, int[] trophyHashes)
        {
            int mask = 0; foreach (int eitritHash in stoneItems) if (eitritHash != 0)
                for (int i = 0; i < trophyHashes.Length; i++) if (trophyHashes[i] == eitritHash) mask |= 1 << i;
            return mask;
        }

        private static int[] s_trophyHashes; // hashe nazw prefabów trofeów (GetStableHashCode); rozwiązywane raz
        private static int[] TrophyHashes()
        {
            if (s_trophyHashes != null) return s_trophyHashes;
            int[] hashes = new int[Trophies.Length];
            for (int i = 0; i < hashes.Length; i++) hashes[i] = StringExtensionMethods.GetStableHashCode(Trophies[i]);
            return s_trophyHashes = hashes;
        }

        private static long s_wkUid; private static string s_wkVal;
        // Klucz świata buforowany wg referencji i uid, żeby nie tworzyć nowego napisu przy każdym ticku.
        internal static string WorldKey()
        {
            World w = ZNet.instance != null ? ZNet.instance.GetWorld() : null;
            if (w != null)
            {
                if (!ReferenceEquals(w, s_wkWorld) || s_wkUid != w.m_uid || s_wkVal == null)
                { s_wkWorld = w; s_wkUid = w.m_uid; s_wkVal = w.m_uid.ToString(); }
                return s_wkVal;
            }
            return "gosc"; // brak świata lokalnie (klient na cudzym serwerze)
        }
        private static float s_nextLocalScan;
        private static float s_nextServerScan;
        private static int s_bcast;

        private static ZRoutedRpc s_reg;
        private static string s_world;
        private static World s_wkWorld; // strażnik referencji do GetWorld() – patrz WorldKey

        private const string RpcMask = "MR_TrofeaMaska";
        private const string RpcReq = "MR_TrofeaProsba";

        private static void EnsureRpc()
        {
            if (ZRoutedRpc.instance == null || ReferenceEquals(s_reg, ZRoutedRpc.instance)) return;
            ZRoutedRpc.instance.Register<int>(RpcMask, (long s, int m) => {
                ZNet zNet = ZNet.instance;
                if (zNet == null || zNet.IsServer()) return;
                ZNetPeer peer = zNet.GetServerPeer();
                if (peer != null && MagiaBiomeRules.ServerMaskAllowed(s, peer.m_uid, m, Trophies.Length))
                    s_serverMask = m; }); // tylko od serwera i tylko znane bity
            ZRoutedRpc.instance.Register(RpcReq, (long s) => {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    ZRoutedRpc.instance.InvokeRoutedRPC(s, RpcMask, s_serverMask); });
            s_reg = ZRoutedRpc.instance;
            s_serverMask = 0; s_localMask = 0; // bez przenoszenia maski między sesjami
            try { if (ZNet.instance != null && !ZNet.instance.IsServer()) { ZNetPeer peer = ZNet.instance.GetServerPeer(); if (peer != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcReq); } }
            catch (Exception e) { MagiaLog.Site("MagiaEitrProgress.EnsureRpc#1", e); } // klient po dołączeniu prosi serwer o maskę
        }

        public static void Tick()
        {
            if (ZNet.instance == null) { s_reg = null; s_serverMask = 0; s_localMask = 0; return; } // świat wyszedł – odregistruj (patrz EnsureRpc)
            EnsureRpc();
            string w = WorldKey();
            if (w != s_world) { s_world = w; s_serverMask = 0; s_localMask = 0; s_stoneNames = null; } // świat się zmienił: reset maski + odświeżenie listy prefabów kamieni
            if (s_sliceOn && s_sliceServer != ZNet.instance.IsServer())
                s_sliceOn = false; // skan rozpoczęty w innym trybie – zacznij od nowa
            if (ZNet.instance.IsServer())
            {
                if (!s_sliceOn) { if (Time.time < s_nextServerScan) return; s_nextServerScan = Time.time + 10f; SliceStart(true); }
                if (!SliceStep(out int m)) return;
                bool changed = m != s_serverMask; s_serverMask = m;
                s_bcast++;
                if (changed || s_bcast % 3 == 0)
                    try { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcMask, s_serverMask); }
                    catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaEitrProgress.Tick#2", ex); }
                if (changed) MagiaRunicznaPlugin.Log?.LogInfo("Eitr z run: trofea na ofiarnych kamieniach, maska " + m);
            }
            else
            {
                if (!s_sliceOn) { if (Time.time < s_nextLocalScan) return; s_nextLocalScan = Time.time + 15f; SliceStart(false); }
                if (SliceStep(out int m)) s_localMask = m;
            }
        }

        public static void Apply(Harmony h)
            // Pula eitru: dopłata do wyniku Player.GetTotalFoodValue (postfix)
        {
            try { var m = AccessTools.Method(typeof(Player), "GetTotalFoodValue");
                if (m != null) h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaEitrProgress), "FoodPostfix"));
                else MagiaRunicznaPlugin.Log?.LogWarning("Eitr z run: brak Player.GetTotalFoodValue"); }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Eitr z run patch: " + e.Message); }
        }

        private static void FoodPostfix(Player __instance, ref float eitr)
        {
            try
            {
                if (__instance == Player.m_localPlayer && MagiaBookItem.IsEnabled
                    && !MagiaEnergyOwnMods.Off /* OFF: dopłata eitru z run nie dolicza puli */) eitr += Pool();
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaEitrProgress.FoodPostfix#1", e); }
        }

        // Stan fali regeneracji.
        private static float s_waveT;          // efektywny okres fali
        private static float s_wavePhase;      // ile upłynęło w okresie
        internal const float WaveAmp = 0.6f;   // amplituda 60% (minimum = 40% nominalnej stawki)
        internal const float WaveMinT = 3f;   // najkrótszy okres fali
        private static HarmonyLib.AccessTools.FieldRef<Player, float> s_timer;
        private static float s_waveLast = -1f; // ostatnia obserwowana wartość eitru po dolewce fali

        // Okres fali ≈ deficyt/R, nie krótszy niż WaveMinT.
        internal static float WavePeriod(float deficit, float r)
        {
            return Mathf.Max(WaveMinT, r > 0f ? deficit / r : WaveMinT);
        }

        internal static float WaveRate(float r, float t, float T)
        {
            return r * (1f - WaveAmp * Mathf.Cos(2f * Mathf.PI * t / Mathf.Max(0.01f, T)));
        }

        public static void TickRegen(Player p, float dt)
        {
            // Regeneracja z trofeów: dosypuje eitr do limitu gracza, z przerwą podczas ataku, uniku
            // i odliczania wbudowanego opóźnienia regeneracji.
            if (p == null || p.IsDead() || !MagiaBookItem.IsEnabled) return;
            float r = Regen();
            if (r <= 0f) return;
            float cap = MagiaEnergy.Cap(p);
            if (cap <= 0f || MagiaEnergy.Peek(p) >= cap) return;
            try { if (p.InAttack() || p.InDodge()) return; } // atak i unik wstrzymują regenerację
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaEitrProgress.TickRegen#1", e); }
            try { if (s_timer == null) s_timer = HarmonyLib.AccessTools.FieldRefAccess<Player, float>("m_eitrRegenTimer"); if (s_timer(p) > 0f) return; } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaEitrProgress.TickRegen#2", e); } // czekaj na wbudowane opóźnienie regeneracji
            float mul = 1f;
            try { if (p.IsBlocking()) mul = 0.8f; } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaEitrProgress.TickRegen#3", e); } // blok: słabsza regeneracja
            float got = MagiaEnergy.Peek(p);

            if (MagiaEitrPlayer.Wave)
            {  // FALA: nowy okres po końcu poprzedniego albo gdy eitr spadł (wydatek)
                if (s_waveT <= 0f || got < s_waveLast - 0.01f || s_wavePhase >= s_waveT)
                { s_waveT = WavePeriod(cap - got, r); s_wavePhase = 0f; }
                float rateK = WaveRate(r, s_wavePhase, s_waveT) * mul;
                float add = rateK * dt;
                s_wavePhase += dt;
                MagiaEnergy.GainRaw(p, add);
                s_waveLast = got + add;
            }
            else
            { // fala wyłączona
                s_waveT = 0f;
                MagiaEnergy.GainRaw(p, r * mul * dt); // ciągła regeneracja r/s
            }
        }

        // --- informacja w Księdze ---

        // Stan eitru z run do Księgi: bieżąca pula i regeneracja oraz następne trofeum.
        public static string Summary()
        {
            if (MagiaEnergyLabels.BookEitrOff) return FlowNote;
            float[] steps = Steps();
            string text = $"Eitr z run: pula +{Pool():0}, regeneracja +{Regen():0.#}/s";
            int missing = NextMissing();
            if (TestMode)
            {
                text += " (tryb testowy: pełne wartości)";
                text += missing < 0 ? " · w prawdziwej grze: wszystkie trofea już wiszą"
                    : missing == 0 ? $" · w prawdziwej grze: wymaga trofeum {Bosses[0]} na ofiarnym kamieniu (+{Pool0():0} puli, +{steps[0]:0}/s)"
                    : $" · w prawdziwej grze: wymaga trofeum {Bosses[missing]} na ofiarnym kamieniu (+{steps[missing]:0}/s)";
            }
            else if (missing == 0) text += $" · odblokuj: trofeum {Bosses[0]} na ofiarnym kamieniu (+{Pool0():0} puli, +{steps[0]:0}/s)";
            else if (missing > 0) text += $" · następne: trofeum {Bosses[missing]} na ofiarnym kamieniu (+{steps[missing]:0}/s)";
            else text += " · wszystkie trofea na miejscu";
            return text;
        }

        // Pula po samym bicie 0 (Trophies[0], Eikthyr) – do zapowiedzi odblokowania.
        private static float Pool0()
        {
            return PoolFor(1, PoolBase != null ? PoolBase.Value : MrSpec.Num("eitr.pulaBazowa", 100f),
                0f, PoolCap != null ? PoolCap.Value : MrSpec.Num("eitr.pulaMaks", 2000f), false);
        }

        internal static ConfigDescription bdu(string d, AcceptableValueBase r = null) => new ConfigDescription(d, r, new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
