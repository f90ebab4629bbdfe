/*
 * Starts the mod as a BepInEx plugin and then drives its work on every frame. Awake, which Unity
 * runs first, publishes the instance and the logger, binds the plugin's own config entries, and
 * passes the shared ConfigFile to each subsystem. It then registers content, creates one Harmony
 * instance keyed by the plugin GUID for every patching call, adds MonoBehaviour components to the
 * plugin's GameObject, and ends with a long run of Info lines. Start runs four late steps, each in
 * its own try. Update ticks the subsystems every frame, plus a second group of ensure and tick
 * calls behind a two-second timer.
 */
using System;
using System.Text;
using MagiaRuniczna.Core;

using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    // Declares the class to BepInEx with the three constants below. BepInEx reads these attribute
    // values to identify the plugin and to decide load order. It also names the plugin's config
    // file after the GUID, which is why the GUID can't change without players losing their stored
    // settings.
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("telnoza.runeoflight", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofcalming", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.danceofmacabre", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofshelter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofhealing", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofisaz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofjeran", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofeihwaz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofkenaz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofraidho", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeoffehu", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeoftiwaz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofmannaz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofuruz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofthurisaz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofnaudiz", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class MagiaRunicznaPlugin : BaseUnityPlugin
    {
        // Serves as the BepInPlugin id, the Harmony id created in Awake, and the base name of the
        // .cfg file. Changing it gives players a fresh config file and gives the patches a
        // different owner id.
        public const string PluginGUID = "telnoza.magiaruniczna";
        // Used by the attribute and as the prefix of every interpolated Info line at the end of
        // Awake.
        public const string PluginName = "Rune World";
        // A const string is compiled into every place that uses it. The Start line and the
        // interpolated log lines print this value, so they always match the attribute.
        public const string PluginVersion = "0.40.624";

        // Assigned in Awake to the running component. It stays null until Unity has called Awake.
        // Being static, it lets other classes reach the plugin without a scene lookup.
        internal static MagiaRunicznaPlugin Instance;
        // Points at the BepInEx logger once Awake assigns it. Code that runs before Awake, such as
        // a static initializer, sees null here. The Odyn catch block and every Start handler rely
        // on it being set.
        internal static BepInEx.Logging.ManualLogSource Log;

        // Key that opens and closes the grimoire. It is bound in Awake under section "1 - Grimuar"
        // with KeyCode.BackQuote as default. Readers get null before Awake has run.
        internal static ConfigEntry<KeyCode> CodexKey;
        // Local layout switch, default true. It is bound in the same section as the key above, so
        // it is stored in the same .cfg file next to it.
        internal static ConfigEntry<bool> BookDesignV1;
        // Default false. Its description tells players the change takes effect after a game
        // restart, so code reading it treats the value as fixed for the session.
        internal static ConfigEntry<bool> PillarStandardShader;

        // Holds the GrimuarUI component that Awake adds last. The component's lifetime follows the
        // plugin's GameObject, not this field.
        private GrimuarUI _grimuar;
        // The single Harmony instance, created in Awake with PluginGUID as its id, so every patch
        // from this plugin is grouped under one owner. Start passes it to MagiaEitrCap.Reorder,
        // which therefore depends on Awake having run first; Unity guarantees that order.
        private Harmony _harmony;
        // Time.time deadline before which Update skips its throttled block. It starts at 0, so the
        // very first Update already runs the block. Each run then pushes the deadline two seconds
        // ahead.
        private float _rpcCheck;

        // Runs once per frame, making every call in the written order. The first two ticks are
        // called bare: an exception from either ends this Update early and skips all later calls
        // for that frame. Unity logs it and calls Update again on the next frame. Every later call
        // sits in its own try, so one failing subsystem is reported through MagiaLog.Site and the
        // rest still run.
        void Update()
        {
            // MagiaStarRitual.Tick and MrNet.Tick always run first each frame, ahead of every
            // guarded call. Nothing after them runs that frame if they throw.
            MagiaStarRitual.Tick();
            MrNet.Tick();
            // The string given to MagiaLog.Site only names the place where the exception was
            // caught. Every label in this method is distinct, so log entries can be traced to a
            // single call; changing a label changes no behaviour.
            try { MagiaTrailEditor.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#Szlaki", e); }
            try { MagiaPentagramPins.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#Pieczec", e); }
            // From here the labels carry the longer "MagiaRuniczna/" prefix. They are still just
            // identifiers handed to MagiaLog.Site with the caught exception.
            try { UpiornyGon.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#Gon", e); }
            try { MagiaZjawy.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#Zjawy", e); }
            try { MagiaEhwazCalm.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#EhwazCalm", e); }
            try { MagiaItemBadge.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#U604", e); }
            try { MagiaFlow549.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#U549", e); }
            try { MagiaLifeSweep.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#W568", e); }
            try { MagiaObjSpell.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#O567", e); }
            try { MagiaCircleUpkeep.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#U502", e); }
            try { MagiaEnergySummons.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#S42", e); }
            // MagiaEitrProgress gets two calls per frame, each in its own try, so a failure in
            // Tick does not skip TickRegen and the reverse.
            try { MagiaEitrProgress.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#1", e); }
            // Regeneration is skipped entirely while MagiaEnergyOwnMods.Off is true.
            // Time.deltaTime gives TickRegen the seconds since the previous frame, e.g. about
            // 0.0167 at 60 frames per second or 0.0333 at 30. Player.m_localPlayer is passed as
            // is; Valheim keeps it null until a local player exists, so those frames pass null.
            try { if (!MagiaEnergyOwnMods.Off) MagiaEitrProgress.TickRegen(Player.m_localPlayer, Time.deltaTime); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#2", e); }
            // The teleport watcher, HUD gate and pool hover ticks run every frame between the
            // energy calls and the supply delivery step. Each has its own numeric or short label.
            try { MagiaTeleportWatch.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#tp", e); }
            try { MagiaHudGate.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#6", e); }
            try { MagiaPoolHover.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#5", e); }
            // Called every frame rather than once. Ensure is invoked on each pass whatever state
            // the world is in, with its own short label for the log.
            try { MagiaSupplyDelivery.Ensure(); } catch (Exception e) { MagiaLog.Site("SupplyDelivery.Ensure", e); }
            // PillarAnsuz and MagiaOdyn tick every frame as well. Their labels are the plain class
            // and method names, without the long prefix used above.
            try { PillarAnsuz.Tick(); } catch (Exception e) { MagiaLog.Site("PillarAnsuz.Tick", e); }
            try { MagiaOdyn.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaOdyn.Tick", e); }
            // Start sets MagiaSmokeTest.Requested before Unity's first Update, so this per-frame
            // call already sees the flag on its first run.
            try { MagiaSmokeTest.TickReady(); } catch (Exception e) { MagiaLog.Site("Smoke.TickReady", e); }
            // Everything below runs at most once every two seconds. Example: at Time.time 10.0 the
            // test fails against 0, so the block runs and _rpcCheck becomes 12.0. Frames at 10.5
            // or 11.9 return here, and the first frame at 12.0 or later runs the block again.
            // Because the return leaves the method, any per-frame call must stay above this line.
            if (Time.time < _rpcCheck) return;
            // The deadline moves before the guarded calls run. If one of them throws, the block
            // still waits the full two seconds rather than retrying on the next frame. Time.time
            // is scaled game time, so a time scale of zero also holds the block back.
            _rpcCheck = Time.time + 2f;
            // The EnsureRpc calls repeat on this cadence for as long as the plugin lives, not only
            // once. Each of them must cope with being called again after an earlier call already
            // did its work.
            try { MagiaAmuletCharge.EnsureRpc(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#7", e); }
            try { MagiaMyCircles.EnsureRpc(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#3", e); }
            try { MagiaAltarPiece.EnsureRpc(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#altar", e); }
            // MagiaEnergy.EnsureTestFlowRpc shares the same two-second slot and its own try, so a
            // failure here does not stop MagiaGlyphLimits.Tick below.
            try { MagiaEnergy.EnsureTestFlowRpc(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#testflow", e); }
            // MagiaGlyphLimits.Tick runs on the two-second cadence, not every frame. Whatever it
            // checks can therefore lag by up to two seconds.
            try { MagiaGlyphLimits.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#glyph", e); }
        }

        // Unity calls Start once, after Awake and before the first Update. By then every config
        // entry is bound, every patch applied and _harmony created. Each of the four steps has its
        // own try that writes a Polish label and the exception text through Log.LogError, so one
        // failure does not stop the others.
        void Start()
        {
            // Reorder receives the Harmony instance that applied all of Awake's patches. It runs
            // whatever MagiaBookItem.IsEnabled holds, while MagiaEitrCap.Apply in Awake runs only
            // inside the enabled-book block.
            try { MagiaEitrCap.Reorder(_harmony); }
            catch (Exception ex) { Log.LogError("Limit eitru – kolejność: " + ex); }
            // MagiaRuneStationPanel.Prebuild runs here, after every component added in Awake
            // exists. A failure is logged, and Start goes on to the startup line.
            try { MagiaRuneStationPanel.Prebuild(); }
            catch (Exception ex) { Log.LogError("Stacja run – krążki: " + ex); }
            // MagiaEnergy.StartupLine is evaluated here, after all five MagiaEnergy binding calls
            // in Awake have run. Its result is joined to the fixed product name and PluginVersion
            // into one Info line.
            try { Log.LogInfo("Rune World " + PluginVersion + " – " + MagiaEnergy.StartupLine()); }
            catch (Exception ex) { Log.LogError("Linia startowa energii: " + ex); }
            // Only sets a static flag. The work tied to it is driven from MagiaSmokeTest.TickReady
            // in Update, which Unity first calls right after this method returns.
            try { MagiaSmokeTest.Requested = true; } catch (Exception ex) { Log.LogError("Testy startowe: " + ex); }
        }

        // Unity calls Awake once, when BepInEx creates the plugin component. Order matters
        // throughout. Instance and Log are published before subsystem calls. Every config binding
        // precedes the Harmony patches, components and log lines that read bound values. The fixed
        // Info lines come last. Most calls are unguarded, so an exception from one aborts the rest
        // of Awake; only a few risky steps carry their own try.
        void Awake()
        {
            // The font cache is cleared and the busy state reset before anything else in Awake
            // runs, so later steps start from empty state.
            MagiaTmpFont.ClearCache();
            MagiaCastBusy.Reset();
            // Instance and Log are assigned before any subsystem call. The Odyn catch block
            // further down writes through MagiaRunicznaPlugin.Log, so this assignment must stay
            // above it.
            Instance = this;
            Log = Logger;
            // MagiaVersionLog receives this plugin instance. A failure is reported through
            // MagiaLog.Site and startup continues.
            try { MagiaVersionLog.LogAtStart(this); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#VersionLog", e); }
            // The method group MrSpec.Load is handed to MrLog.Guard together with the labels
            // "Spec" and "Awake". This happens before any config entry is bound.
            MrLog.Guard("Spec", "Awake", MrSpec.Load);
            // Config.Bind takes section, key, default and description. It returns the value
            // already stored in this plugin's .cfg file under that section and key, or the default
            // when none is stored. Example: with KsiegaAtlasV1 absent from the file, the entry
            // reads true. Renaming a key makes it start from its default again.
            BookDesignV1 = Config.Bind("1 - Grimuar", "KsiegaAtlasV1", true,
                "Ciemna otwarta Księga: spis znaków, menu górne i zakładki zastosowań runy. Ustawienie lokalne; wyłącz, aby wrócić do poprzedniego układu.");
            // Default KeyCode.BackQuote. Once a player stores another key in the .cfg file, Bind
            // returns that key on later starts instead of the default.
            CodexKey = Config.Bind("1 - Grimuar", "KlawiszGrimuaruV2", KeyCode.BackQuote, "Otwórz / zamknij Grimuar Runów. Domyślnie tylda / BackQuote (klawisz ` ~, zwykle lewy od 1).");
            // Default false, same section as the two entries above, so all three appear together
            // in the file.
            PillarStandardShader = Config.Bind("1 - Grimuar", "SlupShaderStandardV1", false,
                "0.36.97: Słup runiczny rysowany wbudowanym shaderem Standard zamiast materiału drewna z gry (zapasowo, gdyby słup dalej był zły). Działa po ponownym uruchomieniu gry.");
            // MagiaSynergy and CircleLifetime receive the shared ConfigFile before the content
            // Register calls. CircleLifetime.WarnUnits is printed by an interpolated log line at
            // the end, after this Bind.
            MagiaSynergy.BindConfig(Config);
            CircleLifetime.Bind(Config);
            // Content registration. Each Register call runs once, in this order. For MagiaAltar,
            // MagiaEssence, MagiaConverter and MagiaAmulet, further binding calls come later in
            // Awake, after their Register.
            MagiaPillar.Register();
            MagiaRuneStation.Register();
            MagiaAmulet.Register();
            MagiaAltar.Register();
            MagiaEssence.Register();
            MagiaWardStone.Register();
            MagiaWardGunPiece.Register();
            MagiaEmblem.Register();
            MagiaConverter.Register();

            // Each class below receives the same ConfigFile instance, so any entries they bind are
            // stored in this plugin's single .cfg file.
            MagiaBookItem.Bind(Config);
            MagiaBookInventory.Bind(Config);
            MagiaDiag.Bind(Config);
            MagiaBookExtras.Bind(Config);
            MagiaRuneDraw.Bind(Config);
            MagiaDrawSketch.Bind(Config);
            MagiaGlyphPlace.Bind(Config);
            MagiaRuneColor.Bind(Config);
            MagiaDeathKeep.Bind(Config);
            MagiaShipFlight.Bind(Config);
            MagiaShipFlightSoft.Bind(Config);
            MagiaShipResume.Bind(Config);
            MagiaRemoveDiag.Bind(Config);
            // MagiaAmulet gets two extra binding calls here, one for rings and one for iron, after
            // its Register above.
            MagiaAmulet.BindRings(Config);
            MagiaAmulet.BindIron(Config);
            MagiaStructureDesign.Bind(Config);
            MagiaMyCircles.Bind(Config);
            MagiaAltar.Bind(Config);
            MagiaPourFx.Bind(Config);
            MagiaPillarLimit.Bind(Config);
            CirclePresenceCfg.Bind(Config);
            MagiaHandLimits.Bind(Config);
            MagiaCharges.Bind(Config);
            MagiaLmbExtras.Bind(Config);
            // This is the only binding call here that also passes a section name string; the
            // others take just the ConfigFile. MagiaGraphics.Bind below is the one that also takes
            // the GameObject.
            MagiaEihwazLightStep.Bind(Config, "10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)");
            MagiaEitrProgress.Bind(Config);
            MagiaEitrPlayer.Bind(Config);
            // Nested types from the RuneOfPertho namespace bind through the same ConfigFile, so
            // their keys share this plugin's file.
            RuneOfPertho.PerthoSpawn.Bind(Config);
            RuneOfPertho.PerthoSygnal.Bind(Config);
            MagiaTx.Bind(Config);
            MagiaEnchantPolicy.Bind(Config);
            // MagiaEnergy is bound in five separate calls spread through Awake: Bind, BindSat,
            // BindBurden, BindFlowRefund and BindFlow. Its values printed at the end of Awake are
            // read after all five.
            MagiaEnergy.Bind(Config);
            MagiaEnergy.BindSat(Config);

            // For UpiornyGon, MagiaZjawy, MagiaObjSpell and MagiaStarRitual, Bind is called
            // immediately before Register. UpiornyGonAudio is bound first, before UpiornyGon
            // itself.
            UpiornyGonAudio.Bind(Config);
            UpiornyGon.Bind(Config);
            UpiornyGon.Register();
            MagiaZjawy.Bind(Config);
            MagiaZjawy.Register();
            MagiaNiedzwiedz.Bind(Config);
            MagiaLang.Bind(Config);
            MagiaObjSpell.Bind(Config);
            MagiaObjSpell.Register();
            // MagiaEnergy.BindBurden and BindFlowRefund come between the bindings of other
            // classes. MagiaEnergy.FlowRefundOn, printed later, is read after BindFlowRefund has
            // run.
            MagiaEnergy.BindBurden(Config);
            MagiaEnergyEhwaz.Bind(Config);
            MagiaTxRelay.Bind(Config);
            MagiaEnergy.BindFlowRefund(Config);
            MagiaEnergyTeardown.Bind(Config);
            MagiaMigrationY.Bind(Config);
            MagiaEnergyOwnMods.Bind(Config);
            MagiaShipAnchor.Bind(Config);
            MagiaWorldHit.BindRock(Config);
            MagiaEssence.Bind(Config);
            MagiaStarRitual.Bind(Config);
            MagiaStarRitual.Register();
            MagiaConverter.Bind(Config);
            MagiaEnergyUruz.Bind(Config);
            MagiaEnergyUruzCost.Bind(Config);
            MagiaSealFlow.Bind(Config);
            MagiaLimits.Bind(Config);
            MagiaGeboFlow.Bind(Config);
            MagiaStationFlow.Bind(Config);
            MagiaExtendFlow.Bind(Config);
            MagiaBindFlow.Bind(Config);
            MagiaFlowKeys.Bind(Config);
            MagiaLightThrow.Bind(Config);
            MagiaCastFlow.Bind(Config);
            MagiaEnergyPower.Bind(Config);
            MagiaEnergyGolem.Bind(Config);
            MagiaCircleUpkeep.Bind(Config);
            MagiaEnergySummons.Bind(Config);
            MagiaMeditationFx.Bind(Config);
            MagiaUiRevision.Bind(Config);
            // MagiaGraphics.Bind also receives this plugin's GameObject, the same object that
            // hosts every component added further down.
            MagiaGraphics.Bind(Config, gameObject);
            MagiaCastPresentation.Bind(Config);
            MagiaFlowOrb.Bind(Config);
            // The last of the MagiaEnergy binding calls. Everything that reads MagiaEnergy
            // settings later in Awake, or in Start, runs after it.
            MagiaEnergy.BindFlow(Config);
            MagiaBindrune.Bind(Config);
            // MagiaBindrune binds first, then registers its status effect.
            MagiaBindrune.RegisterStatusEffect();
            // Enchantment registration. Where a class has both calls, Bind precedes Register:
            // MagiaEnchantAnsuz, 593, 595, 598 and 597. MagiaEnchant596 is bound early but
            // registered only after 598 and 597. MagiaEnchant594 is registered without a Bind
            // here.
            MagiaEnchantSowilo.Register();
            MagiaEnchantWeapons.Register();
            MagiaEnchantLevelFx.Register();
            MagiaEnchantKenaz.Register();
            MagiaEnchantIsaz.Register();
            MagiaEnchantAlgiz.Register();
            MagiaEnchantAnsuz.Bind(Config);
            MagiaEnchantAnsuz.Register();
            MagiaEnchant593.Bind(Config);
            MagiaEnchant593.Register();
            MagiaEnchant594.Register();
            MagiaEnchant595.Bind(Config);
            MagiaEnchant595.Register();
            MagiaEnchant596.Bind(Config);
            MagiaRules599.Bind(Config);
            MagiaEnchant598.Bind(Config);
            MagiaEnchant598.Register();
            MagiaEnchant597.Bind(Config);
            MagiaEnchant597.Register();
            MagiaEnchant596.Register();
            // MagiaAmuletCleanse binds here; its Harmony hooks are applied right after the Harmony
            // instance is created below.
            MagiaAmuletCleanse.Bind(Config);
            // Armour, frenzy and light-step registrations follow. MagiaEihwazLightStep was bound
            // earlier with its explicit section name.
            MagiaAmuletPassive.RegisterArmour();
            RuneOfUruz.UruzEffects.RegisterFrenzy();
            MagiaEihwazLightStep.Register();
            // Runs after both MagiaBookItem.Bind and MagiaBookInventory.Bind, and before
            // MagiaBookItem.Register. The null check skips the step if MigrationEnabled was left
            // unset. The AND can only clear the value: book item disabled with migration true
            // gives false, while an enabled book keeps the stored value. Assigning
            // ConfigEntry.Value raises SettingChanged and, with BepInEx's default save-on-set,
            // writes the cleared value back to the .cfg file.
            if (MagiaBookInventory.MigrationEnabled != null)
                MagiaBookInventory.MigrationEnabled.Value = MagiaBookItem.IsEnabled && MagiaBookInventory.MigrationEnabled.Value;
            // MagiaBookItem registers only after the migration flag has been settled above.
            MagiaBookItem.Register();
            // MagiaBookRecipes.Hook runs after the book item is registered.
            MagiaBookRecipes.Hook();
            // The Harmony instance is created only after every Bind and Register above, so no
            // patch from this plugin is active while configuration is read. Every Apply and
            // ApplyHooks call below receives this same instance.
            _harmony = new Harmony(PluginGUID);
            // The hooks for MagiaStarRitual, MagiaEnchantAnsuz and MagiaAmuletCleanse are applied
            // first, each after its class was bound earlier.
            MagiaStarRitual.ApplyHooks(_harmony);
            MagiaEnchantAnsuz.ApplyHooks(_harmony);
            MagiaAmuletCleanse.ApplyHooks(_harmony);
            GrimuarInputPatch.Apply(_harmony);
            MagiaRuneDraw.Apply(_harmony);
            MagiaEnergyWords.Apply(_harmony);
            MagiaObjRegistry.Apply(_harmony);
            MagiaCircleIndex.Apply(_harmony);
            MagiaSaveCalm.Apply(_harmony);
            MagiaBookEnchantStrip.Apply(_harmony);
            MagiaDrawSketch.Apply(_harmony);
            MagiaGlyphPlace.Apply(_harmony);
            MagiaKragCleanup.Apply(_harmony);
            MagiaMigrationY.Apply(_harmony);
            MagiaTextEntry.Apply(_harmony);
            MagiaElderRoots.Apply(_harmony);
            // MagiaWardGun.Apply also receives the ConfigFile, so it can read settings while
            // patching.
            MagiaWardGun.Apply(_harmony, Config);
            MagiaAllyHud.Apply(_harmony);
            PillarEhwaz.Apply(_harmony);
            MagiaLangHooks.Apply(_harmony);
            MagiaObjSpell.Apply(_harmony);
            UpiornyGonWalker.Apply(_harmony);
            MagiaNiedzwiedz.Apply(_harmony);
            MagiaEhwazCalm.Apply(_harmony);
            PillarPertho.Apply(_harmony);
            MagiaPillarLimit.Apply(_harmony);
            MagiaShipFlight.Apply(_harmony);
            MagiaAltar.Apply(_harmony);
            MagiaEmblem.Apply(_harmony);
            // Odyn patching and scroll registration share one try. If Apply throws, Register is
            // skipped too, and the error is written through MagiaRunicznaPlugin.Log, which is set
            // at the top of Awake.
            try { MagiaOdyn.Apply(_harmony); MagiaOdynScrolls.Register(); }
            catch (Exception e) { MagiaRunicznaPlugin.Log.LogError("Sieć Odyna: " + e); }
            // These Apply calls are unguarded. An exception from any of them ends Awake, and no
            // later patch, component or log line runs.
            MagiaDeathKeep.Apply(_harmony);
            MagiaRemoveDiag.Apply(_harmony);
            MagiaConverter.Apply(_harmony);
            MagiaLmbExtras.Apply(_harmony);
            MagiaEihwazLightStep.Apply(_harmony);
            MagiaEnchant598.Apply(_harmony);
            MagiaEnchant597.Apply(_harmony);
            MagiaEnchant596.Apply(_harmony);
            // The book load guard and hand model are patched whatever the book setting is; the
            // book-only patches come later inside the IsEnabled block.
            MagiaBookLoadGuard.Apply(_harmony);
            MagiaBookModel.ApplyHand(_harmony);
            MagiaEitrProgress.Apply(_harmony);
            MagiaEitrHudBar.Apply(_harmony);
            // Trail editor patching is guarded. Update also ticks MagiaTrailEditor inside its own
            // try, so a failure there is logged without stopping the frame.
            try { MagiaTrailEditor.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#SzlakiHaki", e); }
            // Components added to the plugin's own GameObject receive Unity callbacks for as long
            // as that object lives. Each AddComponent here has its own try with a distinct label,
            // so an exception from one call is logged and the rest still attach.
            try { gameObject.AddComponent<MagiaLmbExtras.BrandTicker>(); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#1", e); }
            try { gameObject.AddComponent<MagiaAltarCounterGui>(); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#AltarCounter", e); }
            try { gameObject.AddComponent<MagiaTrailGui>(); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#Szlaki", e); }
            try { gameObject.AddComponent<MagiaKeyBarGui>(); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#KeyBar", e); }
            try { gameObject.AddComponent<MagiaRuneDrawGui>(); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#2", e); }
            // More unguarded patch calls. MagiaItemBadge is also ticked every frame from Update.
            RuneIconQualityPatch.Apply(_harmony);
            MagiaItemBadge.Apply(_harmony);
            // MagiaEnchantReactions and MagiaEnchantLevels are bound here, after most patches. The
            // log line that prints MagiaEnchantLevels.CostP2, CostP3, RetuneCost, RefundShare and
            // the two carry caps runs later, so it sees the bound values.
            MagiaEnchantReactions.Bind(Config);
            MagiaEnchantLevels.Bind(Config);
            // MagiaEnchantReactions.Apply comes right after its Bind above.
            MagiaEnchantReactions.Apply(_harmony);
            MagiaUpgradeKeep.Apply(_harmony);
            RuneStatusHud.Apply(_harmony);
            RunePermanentPatch.Apply(_harmony);
            MagiaSynergyPatches.Apply(_harmony);
            MagiaKenazCookedDrops.Apply(_harmony);
            ZNetSceneNullGuard.Apply(_harmony);
            MagiaTerrainOpFix.Apply(_harmony);
            MagiaCirclePour.Apply(_harmony);
            MagiaJeraFoodHud.Apply(_harmony);
            MagiaCalmSkyFx.Apply(_harmony);
            MagiaPeerFx.Apply(_harmony);
            MagiaPeerLook.Register();
            // MagiaEditLock.Apply is the one guarded patch in this stretch. A failure is written
            // through Log.LogError with its Polish label and does not stop Awake.
            try { MagiaEditLock.Apply(_harmony); } catch (Exception ex) { Log.LogError("Blokada run: " + ex); }
            // Added unconditionally and outside any try, in both book modes.
            gameObject.AddComponent<MagiaTerrainOpDriver>();
            gameObject.AddComponent<MagiaWeatherLog>();
            // MagiaBookItem.IsEnabled is read once here. The driver component and patches inside
            // this block are applied only at startup, so changing the setting while the game runs
            // does not apply them. MagiaEitrCap.Apply inside this block also receives Config.
            if (MagiaBookItem.IsEnabled)
            {
                gameObject.AddComponent<MagiaBookDriver>();
                MagiaBookPickupPatch.Apply(_harmony);
                MagiaBookChestOpenPatch.Apply(_harmony);
                MagiaBookExtras.Apply(_harmony);
                MagiaAmuletCharge.Apply(_harmony);
                MagiaEnchantEffects.Apply(_harmony);
                MagiaEnchantLevelFx.Apply(_harmony);
                MagiaEnchantIcons.Apply(_harmony);
                MagiaEnchantLoot.Apply(_harmony);
                MagiaEnchantFx.Apply(_harmony);
                MagiaAmulet.Apply(_harmony);
                MagiaEitrCap.Apply(_harmony, Config);
                MagiaBookZoomBlock.Apply(_harmony);
                // IsTestMode only adds an extra phrase to the message when true. The line is
                // written once per start, in the enabled branch only.
                Log.LogInfo("Księga Run WŁĄCZONA V3" + (MagiaBookItem.IsTestMode ? " + TRYB TESTOWY (wszystkie L4)" : "") + ". Kill switch: KsiegaWlaczoneV3=false.");
            }
            else
            {
                // Written instead of the line above when the book item is disabled. None of the
                // book-only patches or MagiaBookDriver are applied in this case.
                Log.LogInfo("Księga Run WYŁĄCZONA (KsiegaWlaczoneV3=false). Tryb 0.31.2: 12 osobnych run.");
            }
            // From here components are added in both book modes.
            gameObject.AddComponent<MagiaBindPeerDriver>();
            // MagiaMeditationFx.On, MagiaEnergy.MedOn and MagiaEnergy.BarOn are read once at
            // startup. A component skipped here is not added by any later code in this class.
            if (MagiaMeditationFx.On) gameObject.AddComponent<MagiaMeditationFx>();
            // The meditation HUD, status HUD, flow orb and synergy components are added without
            // conditions.
            gameObject.AddComponent<MagiaMedHudGui>();
            gameObject.AddComponent<RuneStatusHud>();
            gameObject.AddComponent<MagiaFlowOrb>();
            gameObject.AddComponent<MagiaSynergy>();
            if (MagiaEnergy.MedOn) gameObject.AddComponent<MagiaEnergyMeditation>();
            if (MagiaEnergy.BarOn) gameObject.AddComponent<MagiaEnergyHud>();
            gameObject.AddComponent<MagiaRuneStats>();
            // GrimuarUI is the last component added, and its reference is kept in _grimuar.
            _grimuar = gameObject.AddComponent<GrimuarUI>();
            // From here Awake only writes Info lines through the BepInEx logger; they change no
            // state. Because they come last, a throw while building one of them would leave every
            // registration, patch and component above in place and cut only the remaining lines.
            Log.LogInfo("Rune World 0.40.624 – zgodność 1.0: pokrywa śnieżna Kenaz, materiały Ingwaz, Upadli Wojownicy Mannaz, zachowanie run przy ulepszaniu");
            // A literal line without holes is written exactly as it stands: one log entry per
            // call, in call order, with nothing read from configuration.
            Log.LogInfo("Rune World 0.40.624 – 0.40.298: przetwornik esencji: po dzwigni czeka 5-7 s (okno zablokowane), potem blyskawica i grzmot; kostka zmienia barwy (fiolet, cyjan, magenta, bursztyn, biel), krag run rozbłyska, opcjonalne male swiatlo (PrzetwornikSwiatloV1, domyslnie wylaczone); PrzetwornikTrybV1 = 0 daje stara pauze 0,5 s.");
            Log.LogInfo("Rune World 0.40.624 – 0.40.297: przetwornik esencji dziala: filtr siatki (tylko przyjmowane przedmioty), dzwignia z boku (E), przetwarzanie po 0,5 s na Esencje (100 punktow = 1, reszta zostaje), blokada okna w pracy; blyskawica po 5-7 s dopiero w 0.40.298");
            Log.LogInfo("Rune World 0.40.624 – 0.40.296: obiekt Przetwornik esencji w mlotku (Misc): siatka 3x3 jak skrzynia, korpus i krag run, kostka z runami nad kregiem (obrot i drzenie do 80 m), okno bez tekstow gry; przetwarzanie dopiero w 0.40.297");
            Log.LogInfo("Rune World 0.40.624 – 0.40.295: przedmiot Esencja (fioletowy kryształ, stos 50, waga 0,2) i klucz PrzetwornikEsencjiV1 (domyslnie wlaczony); przetwornik: etap 1 z 4");
            Log.LogInfo("Rune World 0.40.624 – 0.40.288: mapa kregow (Moje kregi): odkryty teren gry (lad, woda, brzegi, las, wzgorza) i skala w metrach, lokalne klucze MapaTerenV1 i MapaSkalaV1, domyslnie wlaczone");
            Log.LogInfo("Rune World 0.40.624 – 0.40.285: Gebo Dawca: dziennik decyzji wobec Othali (widzi Othale, czas, prog, decyzja), amulet Gebo zasila tez Othale (ZasilanieOthalaV1, liczby bez zmian)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.279: S4.4 Ehwaz: kanal przejecia z przeplywu i rezerwa wiezi jako obciazenie (PrzejecieEhwazV1, domyslnie wylaczone, zakres 4 i ObciazenieV1)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.280: S5.1 poziom wirtualny (PoziomWirtualnyV1, domyslnie wylaczone, zakres 5): poziom runy z jednego zrodla, wylaczone = poziom z przedmiotu i z Ksiegi jak dotad");
            Log.LogInfo("Rune World 0.40.624 – 0.40.281: S5.2 progi nasycenia per runa (szkielet: tabela E_ref z planu, ProgiNasycaniaV1, domyslnie wylaczone, jeszcze niepodlaczone do efektow)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.286: S5.3 pobranie ze slupa z kredytem od wlasciciela (TransakcjePrzekaznikiV1, domyslnie wylaczone, naprawa A06)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.287: S5.4 rozbiorka slupa i oltarza bez zwrotu (RozbiorkaZwrotV1, domyslnie wylaczone, zakres 5), StartPuliZNasycaniaV1 tylko szkielet");
            Log.LogInfo("Rune World 0.40.624 – 0.40.289: S5.5 bindruny wymagaja naladowania (BindruneLadowanieV1, domyslnie wylaczone, zakres 5, szkielet: zrodlo ladunku niezdefiniowane)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.290: S6.1 migracja zapisu postaci do trybu Y (MigracjaYV1, domyslnie wylaczone, tylko dopisuje MR_YWersja i kopie suwakow)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.291: S6.2 zakres 6 przyjety, ZdejmijModyEitruV1 (domyslnie wylaczone) zdejmuje pule Ksiegi i regeneracje z run; domyslny zakres bez zmian");
            Log.LogInfo("Rune World 0.40.624 – 0.40.360: zdjecie kotwicy statku w powietrzu wznawia lot, statek nie spada (StatekKotwicaWznowLotV1 domyslnie wlaczony, bez nowego startu i bez nowej oplaty)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.400: Ansuz kruk: machanie z przeplywu tansze o 40% (AnsuzKrukMachanieTaniejV1 domyslnie wlaczony, zakres 5): 2 Y/s -> 1,2 Y/s oraz 1,5 Y/s -> 0,9 Y/s");
            Log.LogInfo("Rune World 0.40.624 – 0.40.430: Naszyjnik z zelaza – trzeci rodzaj amuletu (200 eitru, przepis 3 zelaza + rdzen surtlinga + 2 krysztaly tylko w Kregu runicznym, NaszyjnikZelazoV1 domyslnie wlaczony)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.329: Ansuz kruk: machanie (Spacja w locie) placone z PRZEPLYWU, nie z eitru gry (AnsuzKrukMachanieZPrzeplywuV1 domyslnie wlaczony, zakres 5): ta sama liczba w Y na sekunde (2 lub 1,5 wg poziomu) pobierana co klatke z wolnego przeplywu, wznoszenie slabsze tyle razy, ile brakuje przeplywu");
            Log.LogInfo("Rune World 0.40.624 – 0.40.328: Ansuz waz morski: lapanie ryb placone z PRZEPLYWU, nie z eitru gry (AnsuzWazRybyZPrzeplywuV1 domyslnie wlaczony, zakres 5): po echu kazda wybrana ryba (najwyzej 3) placona po kolei z wolnego przeplywu, 10 Y za ryba, dopiero zaplacona jest sciagana do pyska");
            Log.LogInfo("Rune World 0.40.624 – 0.40.327: Ansuz smok: lodowy pocisk (LPM, 15) i mrozny oddech (PPM, 40) placone z PRZEPLYWU, nie z eitru gry (AnsuzSmokPociskZPrzeplywuV1 i AnsuzSmokOddechZPrzeplywuV1 domyslnie wlaczone, zakres 5): przytrzymanie przycisku laduje z wolnego przeplywu, akcja odpala raz przy 100%, puszczenie wczesniej rozprasza energie");
            Log.LogInfo("Rune World 0.40.624 – 0.40.326: Ansuz waz morski: echo (LPM, 12) i odpychanie (PPM, 8) placone z PRZEPLYWU, nie z eitru gry (AnsuzWazEchoZPrzeplywuV1 i AnsuzWazOdpychanieZPrzeplywuV1 domyslnie wlaczone, zakres 5): przytrzymanie przycisku laduje z wolnego przeplywu, akcja odpala raz przy 100%, puszczenie wczesniej rozprasza energie");
            Log.LogInfo("Rune World 0.40.624 – 0.40.325: Ansuz wilk: zwęszenie (LPM, 12) i wycie (PPM, 8) placone z PRZEPLYWU, nie z eitru gry (AnsuzWilkWezenieZPrzeplywuV1 i AnsuzWilkWycieZPrzeplywuV1 domyslnie wlaczone, zakres 5): przytrzymanie przycisku laduje z wolnego przeplywu, akcja odpala raz przy 100%, puszczenie wczesniej rozprasza energie");
            Log.LogInfo("Rune World 0.40.624 – 0.40.324: Ansuz kruk: znak (LPM) i ukrycie (PPM) placone z PRZEPLYWU, nie z eitru gry (AnsuzZnakZPrzeplywuV1 i AnsuzUkrycieZPrzeplywuV1 domyslnie wlaczone, zakres 5): przytrzymanie przycisku laduje z wolnego przeplywu, koszt w Y = dotychczasowe 25 i 40, akcja odpala raz przy 100%, puszczenie wczesniej rozprasza energie");
            Log.LogInfo("Rune World 0.40.624 – 0.40.323: Ansuz smok: wejscie w forme (przytrzymanie E) placone z PRZEPLYWU, nie z eitru gry (AnsuzSmokWejscieZPrzeplywuV1 domyslnie wlaczony, zakres 5): jak kruk, wilk i waz, koszt w Y = dotychczasowa liczba kosztu wejscia, przemiana przy 100%, puszczenie wczesniej rozprasza energie");
            Log.LogInfo("Rune World 0.40.624 – 0.40.322: Ansuz waz morski: wejscie w forme (przytrzymanie E) placone z PRZEPLYWU, nie z eitru gry (AnsuzWazWejscieZPrzeplywuV1 domyslnie wlaczony, zakres 5): jak kruk i wilk, koszt w Y = dotychczasowa liczba kosztu wejscia, przemiana przy 100%, puszczenie wczesniej rozprasza energie");
            Log.LogInfo("Rune World 0.40.624 – 0.40.321: Ansuz wilk: wejscie w forme (przytrzymanie E) placone z PRZEPLYWU, nie z eitru gry (AnsuzWilkWejscieZPrzeplywuV1 domyslnie wlaczony, zakres 5): jak kruk, koszt w Y = dotychczasowa liczba kosztu wejscia, przemiana przy 100%, puszczenie wczesniej rozprasza energie");
            Log.LogInfo("Rune World 0.40.624 – 0.40.320: Ansuz kruk: wejscie w forme (przytrzymanie E) placone z PRZEPLYWU, nie z eitru gry (AnsuzKrukWejscieZPrzeplywuV1 domyslnie wlaczony, zakres 5): pierscien napelnia sie z wolnego przeplywu, koszt w Y = dotychczasowa liczba kosztu wejscia, przemiana przy 100%, puszczenie wczesniej rozprasza energie, dziennik \"Ansuz z przeplywu\"");
            Log.LogInfo("Rune World 0.40.624 – 0.40.313: lagodne schodzenie statku tuz nad powierzchnia (StatekLotLagodneSchodzenieV1 domyslnie wlaczony, schodzenie najwyzej 0,6 m/s + 0,5 m/s na metr wysokosci)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.302: Isaz kopie lod brzegowy (IceShore) i czarny lod (BlackIce) jak zwykla skale (WiazkaLodV1, domyslnie wlaczony, liczby obrazen bez zmian)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.303: Jeran przyspiesza korzenie Yggdrasila (ResourceRoot) w kregu z wlanym Eitrem dokladnie 1,5x (JeranKorzeniePrzyspieszenieV1 domyslnie wlaczony, JeranKorzenieMnoznikV1 = 1,5), poza kregiem bez zmian");
            Log.LogInfo("Rune World 0.40.624 – 0.40.304: runy biją skały-Destructible (kości giganta, klify, highstone) kilofem z poziomem narzędzia z runy (SkalyKilofV1 domyslnie wlaczony), obrazenia swiata x 50%, mury Fortecy (poziom 5) nietykalne");
            Log.LogInfo("Rune World 0.40.624 – 0.40.305: Isaz kopie giganckie kosci (giant_brain/skull/ribs/arm, poziom narzedzia 3) i klify (cliff_*) jak zwykla skale (WiazkaOlbrzymieSkalyV1 domyslnie wlaczony, liczby obrazen bez zmian)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.362: Uruz placi z PRZEPLYWU: rzut (10 Y, pasek z przeplywu, odpalenie przy 100%), krwawienie (2 Y za cios) i wlew w odpornosc (UruzZPrzeplywuV1 domyslnie wlaczony, zakres 5), eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.363: Ehwaz placi z PRZEPLYWU domyslnie: kanal przejecia, rezerwa wiezi (obciazenie ciagle) i opor wiezi w Y na sekunde (EhwazZPrzeplywuV1 domyslnie wlaczony, zakres 5 i ObciazenieV1), eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.398: Uruz placi z PRZEPLYWU: rzut (10 Y, pasek z przeplywu, odpalenie przy 100%), krwawienie (2 Y za cios) i wlew w odpornosc (UruzZPrzeplywuV1 domyslnie wlaczony, zakres 5), eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.316: Uruz placi za nadwyzke ciezaru ponad udzwig z PRZEPLYWU jako obciazenie ciagle, 1 Y/s na kazde 50 nadwyzki (UruzObciazenieV1 domyslnie wlaczony, zakres 5 i ObciazenieV1), eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.306: bindruny ladowane z PRZEPLYWU, nie w sekundach (BindrunaZPrzeplywuV1 domyslnie wlaczony, zakres 5): pasek 0-100% z wolnego przeplywu, koszt w Y = dotychczasowa liczba kosztu, odpalenie przy puszczeniu na 100%, eitr gry nietkniety, dziennik z powodem odmowy");
            Log.LogInfo("Rune World 0.40.624 – 0.40.341: wlew E w pieczec Tiwaz na wrogu placi z PRZEPLYWU (TiwazWlewPieczecZPrzeplywuV1 domyslnie wlaczony, zakres 5): tempo wlewu 5 na sekunde i krwawienie 0,18 za Y z limitem 12 bez zmian, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.342: amulet Gebo przelewa do kregow w 8 m z PRZEPLYWU (GeboAmuletZPrzeplywuV1 domyslnie wlaczony, zakres 5): do 2 Y na sekunde, tylko krag, 1 ladunku za 10 przelanych Y bez zmian, bez progu 5 eitru, tylko tyle ile kregi przyjmą, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.343: ladowanie amuletu w stacji run z PRZEPLYWU (StacjaLadowanieZPrzeplywuV1 domyslnie wlaczony, zakres 5): 30 Y na sekunde, nie ponad miejsce w amulecie, Gebo-dawca dolewa pierwszy, wchodzi tyle ile przyzna przeplyw, zwrot nadmiaru nie wraca do eitru gry, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.340: wlew E przedluzajacy krag Oswajania i Schronienia placi z PRZEPLYWU (WlewPrzedluzenieZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt pelnego odswiezenia bez zmian w Y, czas dopisuje sie tak szybko, jak pozwala wolny przeplyw, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.373: Wycie spokoju Wunjo z PRZEPLYWU (WycieWunjoZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt baza + doplata x ladunek zbiera wolny przeplyw, ladunek ogranicza zebrana energia, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.372: Portal i skupienie Raidho z PRZEPLYWU (PortalRaidhoZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt 150/130/110/90 Y ladowany z wolnego przeplywu (portal po kliknieciu, skupienie razem z czasem), eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.371: Mignięcie Raidho z PRZEPLYWU (MigniecieZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt 10 Y ladowany z wolnego przeplywu od 0,25 s trzymania, skok przy czasie 0,8 s i pelnym pasku, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.370: Pertho z PRZEPLYWU (PerthoZPrzeplywuV1 domyslnie wlaczony, zakres 5): Reanimacja 150 Y i znak 10 Y ladowane z wolnego przeplywu (pasek 0-100%, czas = koszt / przeplyw), eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.307: lekki rzut z ladunku (LekkiRzutZLadunkuV1 domyslnie wlaczony, zakres 5): Kenaz, Tiwaz, Sowilo, Laguz, Thurisaz – szybki klik ponizej bazy = lekki rzut za 1 ladunek bez przeplywu, trzymanie do bazy i wiecej = rzut ladowany z przeplywu, ktory nie zuzywa ladunku; dziennik decyzji");
            Log.LogInfo("Rune World 0.40.624 – 0.40.390: rzut kregu Kenaz z PRZEPLYWU (RzutKregKenazZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.431: rzut kregu Swiatla Sowilo z PRZEPLYWU (RzutKregSowiloZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y (ta sama liczba co dotad: baza 40/60/80/100 + 60/80/100/120 za rozmiar) zbierany z wolnego przeplywu podczas przytrzymania, rozmiar bez zmian i bez limitu, krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.432: wzmocnienie Eihwaz z PRZEPLYWU (RzutEihwazZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt w Y (ta sama liczba co dotad: baza 15/20/25/30 + 25/35/45/55 za realnie dodane ladowanie) zbierany z wolnego przeplywu podczas przytrzymania LPM, czas wzmocnienia i tempo ladowania bez zmian, wzmocnienie po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.525: kregi Kenaz, Tiwaz, Berkano, Jeran, Fehu – po nasyceniu rozmiaru trzymanie LPM dalej pobiera przeplyw do puli startowej (pula = wszystko zebrane, limit puli respektowany, napis pula N Y)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.526: przelew do puli po nasyceniu takze dla znakow Dagaz (banka), Laguz, Ingwaz, Gebo (limit puli reki); napis kregu zebrane / koszt przed nasyceniem (takze po powiekszeniu w trakcie)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.527: emblemat Uruz-Tiwaz – naklejka (przykleja sie do powierzchni, Ctrl + kolko = wielkosc), sztandar ze skosem, tarcze Uruz-Tiwaz (drewniana, okuta, wiezowa); ozdoby bez efektu w grze");
            Log.LogInfo("Rune World 0.40.624 – 0.40.528: po smierci zostaje pasek 1-8 (te same pola) i wszystkie sloty Extra Slots; reszta do nagrobka jak w grze (klucze administratora, domyslnie wlaczone)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.529: Sowilo, Wunjo, Othala – przeplyw po nasyceniu rozmiaru = dodatkowy czas kregu (kurs czas nominalny / koszt rzutu, do 2x, Wunjo i Othala nie ponad zegar kregu); sztandar: gladki skos bez kola, emblemat 2048 na osobnej plycie");
            Log.LogInfo("Rune World 0.40.624 – 0.40.530: Swietlisty Emblemat (Uruz + Tiwaz) – bindruna rysowana z Ksiegi, wypala na powierzchni swiecacy znak byka z wezem (Ctrl/Shift + kolko: wielkosc/obrot, ZDO, zdejmowany mlotkiem).");
            Log.LogInfo("Rune World 0.40.624 – 0.40.531: Swietlisty Emblemat – nowy znak: Uruz (lewa noga, skosna gora, prawa noga), posrodku pien Tiwaz z grotem ponad Uruz.");
            Log.LogInfo("Rune World 0.40.624 – 0.40.532: Swietlisty Emblemat – rozpoznawanie tolerancyjne: dodatkowy wzorzec (plaska gora Uruz, Tiwaz wyzej).");
            Log.LogInfo("Rune World 0.40.624 – 0.40.533: podpowiedzi tylko w dolnym pasku, czytelne napisy HUD, dzwieki postaci Ansuz (u wszystkich), wilk mniejszy, skok Poszukiwacza na dachy i stoki.");
            Log.LogInfo("Rune World 0.40.624 – 0.40.534: paski postaci Ansuz: wlasne obciazenie formy osobno od razem i wolnego, m/s; status Uruz nie nachodzi na dolny pasek.");
            Log.LogInfo("Rune World 0.40.624 – 0.40.535: Siec Odyna: pentagram na kamieniu runicznym (po Eikthyrze 150 Y, 15 min), Hugin z dwiema ukrytymi ofertami, jedno zadanie na swiat, 20 min przerwy, warunki, Zwoje Odyna.");
            Log.LogInfo("Rune World 0.40.624 – 0.40.536: Siec Odyna po przegladzie: wir bierze tylko brakujace i zwraca reszte, warunek bez run i lasek (tylko czynne rzuty i laski), upadek/statusy/drzwi nie lamia, pentagram pelne 15 min, zwoje znikaja po czasie takze po powrocie, burza i plyta sprzatane");
            Log.LogInfo("Rune World 0.40.624 – 0.40.537: Siec Odyna – panel Hugina (wybor zakrytych kart, zadanie, uczestnicy), zgoda kazdego gracza (Dolacz/Opusc, stan na serwerze), 31 nietypowych prob, 5 nowych wyzwan, dary przedmiotem (bron, tarcza, strzaly)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.538: panel Hugina w wymiarach, czcionkach i kolorach okna kupca (OdynPanelStyle), skala jak UI gry (GuiScaler), 3 rozmiary 32/20/18, przy celowniku tylko [E] Hugin");
            Log.LogInfo("Rune World 0.40.624 – 0.40.539: test-form-ansuz naprawiony, Sieć Odyna przy pasku postaci (krótka linia), komunikat odbioru daru do uczestników, ofiara zabierana dopiero po potwierdzeniu serwera, wąskie Pertho vs Raidho, „eitr” → energia/Y w trybie przepływu");
            // The holes read MagiaEnchant593 values at this moment, after its Bind earlier in
            // Awake. Interpolation formats numbers under the current culture, so the decimal
            // separator follows the machine. Example: {100f:0} prints 100. A WetBonus of 0.25
            // times 100 with format 0 prints 25. A FallPerMetre of 1.5 with 0.## prints 1.5 or
            // 1,5.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.593: zbroja Uruz +{100f:0} udzwigu z jednej czesci; zbroja Raidho - miekkie ladowanie {MagiaEnchant593.FallPerMetre:0.##} Y za metr ponad 4 m (bez energii ochrona proporcjonalnie mniejsza); bron Hagalaz nieumarli x{MagiaEnchant593.UndeadMul:0.##}; zbroja Hagalaz - wrodzy nieumarli w 5 m -20%; bron Laguz mokry/w wodzie +{MagiaEnchant593.WetBonus * 100f:0}% (bez moczenia); amulet Wunjo oswajanie x0,7; premie do obrazen sumowane.");
            Log.LogInfo("Rune World 0.40.624 – 0.40.617: Moc Strażnika – Tworzenie (kamień+Serce)/Zaklinanie (Moc), glyph ZDO, Wunjo +2 komfortu, Esencja ikona/mesh/tooltip+SMOKE");
            Log.LogInfo("Rune World 0.40.624 – 0.40.621: Uruz TK (pełne kłody, rzut vs nasycenie, bez bańki demolisher), LPM ±25° + młode drzewka, Brama Nieba przed postacią, Zapas kamienia jak słup (bez Księgi, 14 run), bez HUD odporności");
            Log.LogInfo("Rune World 0.40.624 – 0.40.622: Uruz TK – nasycenie wyrzutu z trzymania PPM (12–22 m, czasy 0,5/0,8/1,2/1,7/2,3 s), bez związku z Szałem; PPM kończy Szał (gdy brak telekinezy)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.624: długi wlew E – obciążenie 0,1 Y/s / 10 s (tylko przepływ, znika po puszczeniu E); ołtarz lotu LOD FX (~40 m off, lite w locie u nie-właściciela); MagiaShipPin LateUpdate u nie-właściciela; PrzeplywTestWlaczonyV1 (Moc); Przetwornik: Wishbone/CryptKey/Demister + zaklęte; Berkano ruszt TrySpendPool; słup wspólny");
            Log.LogInfo("Rune World 0.40.624 – 0.40.619: Moc Strażnika – Naudiz (kradzież życia 8 HP/3 s → sojusznik 15 m, 2 Y) i Uruz (pchnięcie graw. 5 m/5 s, 2 Y; boss ×0,25); 14 run");
            Log.LogInfo("Rune World 0.40.624 – 0.40.618: Zaklęty kamień – oddanie tylko właściciel ZDO (raz, runa z ZDO→customData); limit 2 Mocy – autoryzacja serwera (globalny skan ZDO), 3. odrzut + zwrot");
            Log.LogInfo("Rune World 0.40.624 – 0.40.616: Przetwornik – Esencja nie znika po przetworzeniu (filtr nie rusza Inventory.Load/ZDO sync; tylko wstawki gracza); SMOKE SelfTest616");
            Log.LogInfo("Rune World 0.40.624 – 0.40.615: slup – hardening SpawnZone/RemoveZone (3 s, bez resetu NextSpawnAt przy dolewaniu), znaki prosto z transformu slupa (ReleasePillar, bez Probe sciany), hover tytul + Gebo Dawca do 4 Y/s");
            Log.LogInfo("Rune World 0.40.624 – 0.40.614: znaki ksztaltu bez obciazenia; Szlaki – wyrazny wybor; Uruz – telekineza (sphere 0,35 m, ItemDrop kinematic, kandydat w trakcie LPM, 30 s, kolko Take), pchniecie kierunkowe (przod 100%, boki 50%, tyl 20%/2,5 m) z nasyceniem na HUD");
            Log.LogInfo("Rune World 0.40.624 – 0.40.613: zbroja Uruz Siła tura – maks. zdrowie +25/część (było +40; P1/P2/P3 = 9,375/15,625/25), udźwig +100/część bez zmian");
            Log.LogInfo("Rune World 0.40.624 – 0.40.613: Krag – OrbsMatch ignoruje puste kule (przepis 1–2 materialow, np. Pierscien z brazu); powod blokady Tworz zawsze widoczny");
            Log.LogInfo("Rune World 0.40.624 – 0.40.612 HOTFIX serwer: SMOKE nie blokuje watku po Opened Steam (yield + 15 s pauza na dedykowanym)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.610: Moc Straznika – limit 2 globalny (skan ZDO), wlew/wyrycie z Ack (Y po potwierdzeniu), cieplo PerShot(CD); Laguz woda – reguly (speka out/laguz_woda.md)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.609: pierścień Kręgu – runy jaśniejsze z obrysem, wybrana ×1,3 ze złotą poświatą (bez nachodzenia); Laguz woda odłożona");
            Log.LogInfo("Rune World 0.40.624 – 0.40.608: Krag runiczny na teksturze tlo_krag2 (zakladki nad panelem, Wyryj/Zetrzyj na dolnej desce), Uruz telekineza do 30 s (kolko myszy 2-10 m, staly pobor 2 Y/s, PPM rzut), Hagala zbroja krotko, slup bez L+poziom (nasycenie)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.607: Moc Straznika na kamieniu straznika (przytrzymaj E z Ksiega; bojowe Kenaz/Isaz/Thurisaz/Sowilo/Hagalaz/Laguz/Tiwaz tylko na wrogie potwory i bossow, wsparcie Eihwaz/Berkano/Algiz/Wunjo/Dagaz dla graczy w 15 m; Zapas 100/200/300 Y, 2 na gracza), kamien z Moca nie blokuje budowania ani skrzyn");
            Log.LogInfo("Rune World 0.40.624 – 0.40.606: Zaklinanie - kazdy napis w swoim polu (20/18/16, wielokropek tylko na granicy slowa, wiersz akcji 40 px, blok 184 px), dluga nazwa w 2 wierszach, pole nazwy obok licznika; Ksiega run nigdy nie dostaje danych zaklecia");
            Log.LogInfo("Rune World 0.40.624 – 0.40.605: amulet Eihwaz - Zwinnosc cisu (skok i hak -30% kondycji) i kondycja maks. +15%");
            Log.LogInfo("Rune World 0.40.624 – 0.40.604: Zaklinanie - wiekszy krag run i przedmiot (runy 52 px, blok opisu 180 px), mniejsze kafelki materialow (x0,55), Wyryj/Zetrzyj 120x30 obok uwagi; ikona zakletego przedmiotu nigdy pusta (odznaka skladana poza OnGUI, atlas z UV)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.601: po logach 0.40.600 - slupy Mannaz/Naudiz/Algiz/Dance placa tylko przy wrogu (Ansuz/Zwiad stale), amulet Uruz - lapka krwawienia na AddStatusEffect z 5 parametrami, progi Ingwaz 10%/25% bez bledu zaokraglenia, SMOKE sprawdza podpiete lapki (GetPatchInfo), porzadki logu i konfiguracji");
            Log.LogInfo("Rune World 0.40.624 – 0.40.600: SMOKE po logu serwera 0.40.598 - stara zbroja Raidho czyta sie jako Raidho (bez przekierowania na Eihwaz), 0.40.584 SKIP przy tekstach EN, 0.40.586 bez trybu surowego, 22 przestarzale oczekiwania zgodne z kodem");
            Log.LogInfo("Rune World 0.40.624 – 0.40.599: wspolny arbiter E (drzwi/skrzynia/podnoszenie > znak, slup, glif > E na sobie; jedno nacisniecie = jedna akcja), Gebo krotkie E na obiekcie bez zmiany formy, pasek klawiszy bez poziomow (Eihwaz - Zwinny krok), teksty bez poziomow run, slup podwojny, Raidho LPM - sus, slownik przeplywu na liniach stanu, Berkano - przy nakladajacych sie kregach placi jeden; decyzje Artura: postac Ansuz blokuje zmiane runy, Sila Uruz addytywnie, bez Ingwaz na kamieniarzu, Pertho najwyzej 25%, zapas wszedzie, jedna tabela limitow (Sowilo/Thurisaz 0,5 Y/s), slup Ansuz - Zwiad, slup Raidho - stala kotwica portalu");
            // HangChance times 100 turns a fraction into a percent: 0.15 prints 15. SphereOn and
            // SignStoneOn each choose between the literal words wl and wyl through the conditional
            // operator. Every value comes from MagiaEnchant598, bound and registered earlier.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.598: amulet Raidho - przeskok do kotwicy (panel U, min. {MagiaEnchant598.JumpMin:0} ladunku, caly ladunek), bron Raidho - zawieszenie {MagiaEnchant598.HangChance * 100f:0}% ({MagiaEnchant598.HangSec:0.#} s, raz na {MagiaEnchant598.HangCd:0} s), sfera Othala {(MagiaEnchant598.SphereOn ? "wl" : "wyl")} ({MagiaEnchant598.SphereRate:0.##} Y/s), Berkano +{MagiaEnchant598.BerkanoHp:0} HP, kamien Ingwaz bez kamieniarza {(MagiaEnchant598.SignStoneOn ? "wl" : "wyl")}");
            // Every hole reads MagiaEnchant597 after its Bind. DropPerCreature has no format
            // string, so it prints in its type's default text form. The chance fields are
            // multiplied by 100 and rounded to whole numbers by format 0.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.597: amulet Ehwaz - odebrane zycie {MagiaEnchant597.StealChance * 100f:0}% ({MagiaEnchant597.StealHp:0} zdrowia jako oslona {MagiaEnchant597.StealSec:0} s); amulet Ansuz - niewidzialny w bezruchu po {MagiaEnchant597.StillSec:0.#} s; bron Thurisaz - Rozprysk {MagiaEnchant597.SplashShare * 100f:0}% w {MagiaEnchant597.SplashRadius:0} m; bron Ingwaz - Wysyp {MagiaEnchant597.DropChance * 100f:0}% (najwyzej {MagiaEnchant597.DropPerCreature} ze stwora); narzedzie Ingwaz - Zyla surowca {MagiaEnchant597.VeinRadius:0} m, {MagiaEnchant597.VeinSec:0.#} s; amulet Isaz - lodowe okowy {MagiaEnchant597.WaterRadius:0} m, mroz +{MagiaEnchant597.FrostWeak * 100f:0}%; Eihwaz - Zwinny krok; Pozoga EN Wildfire.");
            // Reads MagiaEnchant596, which is bound early in Awake and registered later; both
            // happen before this line. Format 0 rounds to a whole number, so a chance of 0.126
            // prints 13, and 0.# keeps one optional decimal.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.596: bron Ehwaz - Zamet {MagiaEnchant596.ConfuseChance * 100f:0}% ({MagiaEnchant596.ConfuseSec:0} s, raz na {MagiaEnchant596.ConfuseCd:0} s); zbroja Ehwaz - Dominacja {MagiaEnchant596.DomChance * 100f:0}% ({MagiaEnchant596.DomRadius:0} m, {MagiaEnchant596.DomSec:0} s, raz na {MagiaEnchant596.DomCd:0} s); bron Wunjo - Zew dziczy {MagiaEnchant596.WildChance * 100f:0}% ({MagiaEnchant596.WildRadius:0} m, {MagiaEnchant596.WildSec:0} s); amulet Algiz - nietoperze {MagiaEnchant596.BatChance * 100f:0}% x{MagiaEnchant596.BatCount} ({MagiaEnchant596.BatSec:0} s, raz na {MagiaEnchant596.BatCd:0} s); bron Algiz - Ostroznosc +{MagiaEnchant596.WaryPause:0.#} s ({MagiaEnchant596.WarySec:0} s); zbroja Algiz - chowance +{MagiaEnchant596.PetBonus * 100f:0}%; amulet Hagalaz - przywolance +{MagiaEnchant596.SummonShare * 100f:0}% czasu; usuniete: Szarza, Lekka zbroja, Radosc walki, Straz, Oslona przed pociskami, tarcza Algiz, Bez pogody");
            // Besides config fields, this line calls RuneOfUruz.RuneOfUruzPlugin's four Frenzy
            // methods and FrenzySeconds, and reads MagiaEihwazLightStep fields. These calls run
            // now, during Awake, on every start.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.595: bron Dagaz - Brzask (+{MagiaEnchant595.DawnBonus * 100f:0}% od kazdej zakletej broni, boss +{MagiaEnchant595.DawnBoss * 100f:0}%, {MagiaEnchant595.DawnSec:0} s; zamiast Switu); bron Jera - Lowy {MagiaEnchant595.HuntChance * 100f:0}% (zwierzeta, nie bossy), narzedzie Jera (kosa, motyka) - Plon {MagiaEnchant595.HarvestChance * 100f:0}%; zbroja Ingwaz - Budowniczy (drzewo i budowle nie rania, czesci +{MagiaEnchant595.BuildShare * 100f:0}%); Spichrz usuniety; zbroja Kenaz - ogien -{MagiaEnchant595.FireCut * 100f:0}%, lawa -{MagiaEnchant595.LavaCut * 100f:0}%; Berkano leczy nie-wrogie stworzenia (nie bossy); Eihwaz E - Zwinny krok {MagiaEihwazLightStep.Seconds:0} s bez kondycji (przeplyw {MagiaEihwazLightStep.EntryY:0} Y + {MagiaEihwazLightStep.GrowPerSec:0.##} Y/s co sekunde, eitr {MagiaEihwazLightStep.Eitr:0}), udzwig Eihwaz usuniety; Uruz LPM - Szal +{RuneOfUruz.RuneOfUruzPlugin.FrenzyMinDmg():0.#}-{RuneOfUruz.RuneOfUruzPlugin.FrenzyMaxDmg():0.#}% obrazen bronia, {RuneOfUruz.RuneOfUruzPlugin.FrenzyMinHp():0.#}-{RuneOfUruz.RuneOfUruzPlugin.FrenzyMaxHp():0.#}% zdrowia co 2 s (min 5 HP), {RuneOfUruz.RuneOfUruzPlugin.FrenzySeconds():0} s (zamiast premii wytrzymalosci)");
            // UpiornyGon594Rules.FirstWave is called with 0 and with 7 to print the two ends of a
            // range. The constants 0.5f and 1.5f are shaped by the formats 0.## and 0.0, printing
            // 0.5 and 1.5 or their comma forms.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.594: lewitacja Raidho podwojnym skokiem (druga Spacja w powietrzu po skoku, bez okna czasu); zbroja Laguz - nigdy Mokry; amulet Ingwaz - komfort +2 i samonaprawa 2%/s w 10 m; amulet Tiwaz - latajace w 20 m nizej x{0.5f:0.##} i -30%; Uruz LPM +7 co 10 s do +70 (1 Y/s na +20, spadek bez przeplywu); Upiorny Gon - start {UpiornyGon594Rules.FirstWave(0)}-{UpiornyGon594Rules.FirstWave(7)} naraz, posilki co 10 s, boss x{1.5f:0.0} HP, cios do 12%; Sowilo - oslepienie bez zachwiania i bez premii z zaskoczenia");
            // Removed592.Length prints how many elements that array holds at runtime, so the
            // printed count follows the array's contents.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.592: znaki run na scianach i slupach odsuniete od powierzchni (znak 8 mm -> 3 cm + wypuklosci pod calym znakiem, granica 6 mm -> 2 cm + pol grubosci linii); arkusz Artura - udzwig tylko ze zbroi Uruz (+25 na czesc, do +100), {MagiaEnchantFxRules.Removed592.Length} opcji usunietych (Juczny szlak, Brzemie cisu, Serce i Barki tura, Oddech drogi, Dlugi marsz, Wedrowiec, Susy), zbroja Eihwaz sprint i plywanie +15%, Sowilo oslepienie 40%, amulet Kenaz 8 m / 5 s, Ciernie Thurisaz krwawienie, zbroja Tiwaz bez zachwiania (trucizna -50% znika), bron Tiwaz szybszy atak po ciosie.");
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.591: arkusz Artura - Bogactwo na bron Fehu, Zniwa na bron Jera, handel na amulet Fehu (lepsza jakosc zostaje na Pertho), miekkie ladowanie na zbroje Raidho, oslona przed pociskami 30% na amulet Othala, lodowy kilof na kilof Isaz; {MagiaEnchantFxRules.Removed591.Length} opcji spoza arkusza usunietych (stare przedmioty przechodza na efekt slotu); Othala bez zdejmowania celu i bez kary za wyjscie, kazdy zatrzymany cios kosztuje; Ingwaz - kazda funkcja placi z puli, gasnie komfort, naprawa, na koncu podtrzymanie; bron Ansuz - kazdy cios naznacza, +1% za cios do +15%, bez zerowania po czasie; z banki Othala mozna strzelac (oslona zatrzymuje i placi tylko za wrogie pociski), granica Thurisaz zatrzymuje kazdy pocisk; bron Mannaz - cios oznacza cel +20% (sumuje sie z Ansuz); bron Uruz - +2% szansy na wytracenie za cios do 20%; amulet Dagaz oczyszcza za 3 Y, amulet Uruz blokuje krwawienie za 5 Y; lista poborow przy kuli przeplywu");
            Log.LogInfo("Rune World 0.40.624 – 0.40.590: Raidho - Droga po fali (1 Y/s nad woda, kucniecie = do wody) i Lewitacja (4 m, 6 s, 10 Y, odnowienie 8 s); czar Uruz bez krwawienia; klucze krwawienia Tiwaz usuniete; karty bez wierszy Poziom 1-4");
            Log.LogInfo("Rune World 0.40.624 – 0.40.589: role run (Telnoza 13:23) - plywanie w zbroi Eihwaz, spokoj dziczy w amulecie Wunjo, krwawienie tylko Naudiz (bron: Rana), Tiwaz zdziera pancerz i obniza odpornosci, handel/monety/sztabek/zniwa w Pertho; stare zaklecia przechodza do nowych run bez utraty mocy");
            // ConfigCleanupRules.Removed.Length is evaluated here, so the printed count always
            // matches that array's current size.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.588: konfiguracja uporzadkowana - {ConfigCleanupRules.Removed.Length} kluczy nieczytanych i 3 szkielety (PoziomWirtualnyV1, ProgiNasycaniaV1, BindruneLadowanieV1) usuniete; stare wpisy w plikach graczy zostaja jako osierocone i nic nie zmieniaja");
            Log.LogInfo("Rune World 0.40.624 – 0.40.587: bez poziomow czesc 2 - zaklinanie bez P1-P3 (zawsze najlepsza wartosc, stare przedmioty bez zmian w zapisie), Mannaz jeden koszt (najtanszy), podsumowania energii w Ksiedze bez L1-L4");
            Log.LogInfo("Rune World 0.40.624 – 0.40.586: bez poziomow run - odblokowana runa = pelna moc (dawny L4) w kazdym zakresie, jedno odblokowanie w Ksiedze, bindruny wymagaja obu run odblokowanych, Ksiega bez Poziom 1-4 (tabela stalych wartosci), stare zapisy 1-3 -> pelna moc");
            Log.LogInfo("Rune World 0.40.624 – 0.40.585: zdarzenia - zdrowie ludozercy x4 po Attach (SetLevel), burza Olbrzyma wg pogody klienta (prosba v2), ludozerca zostaje 60 s dla innych graczy po wyjsciu/portalu/smierci ofiary, wpis przy nieudanym postawieniu");
            Log.LogInfo("Rune World 0.40.624 – 0.40.585: jeden slownik energii w trybie przeplywu - Przeplyw, Obciazenie, Nasycenie, Zapas (bez eitr/pula/rezerwa/magazyn w oknach moda), koszty w Y, zakladka Moc = Przeplyw, PL+EN");
            Log.LogInfo("Rune World 0.40.624 – 0.40.584: karty run - jedno zdanie tozsamosci i Gdzie dziala (reka, E, krag, slup, amulet, bron, zbroja, obiekt, bindruna) z liczbami z konfiguracji, PL+EN");
            Log.LogInfo("Rune World 0.40.624 – 0.40.583: Pertho - lut szczescia: gdy Reanimacja czeka, unik 5/8/12/15% i slabszy cios 10/15/20/25% (o 40/40/50/50%) wg 4 stopni nasycenia (pelne po 5 min); tylko ciosy stworow i graczy; Ehwaz - spokoj dziczy tylko z noszonego amuletu Ehwaz (bez Ksiegi, wiezi i slupa); Eihwaz - amulet: skok i podciaganie hakiem -30% kondycji zamiast usunietego ocalenia Cis nie lamie sie (przezycie smiertelnego ciosu tylko Pertho)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.582: Ehwaz - dziki i niedzwiedzie nie atakuja gracza z Ehwaz (Ksiega, wiez, stajnia), dopoki ich nie zaatakuje (ludozerca zawsze); Mannaz - 4 stopnie nasycenia: strefa 45/22/9 m, Dokladnie tutaj tylko przy pelnym, takze stwory; 5 starych testow SMOKE zgodnych z kodem; Berkano bez slowa szkielet; amulet Isaz - lodowy kilof (zamach x1,2, kilof +30%, zyla 1,5 m po 50%, max 4)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.581: Niedzwiedz ludozerca - zdarzenie swiata: krwistoczerwony niedzwiedz z gry (Bjorn) w gestym lesie kazdego biomu, poluje na gracza, x1,3, x4 zdrowia, mocniejsze ciosy wg pokonanych bossow, bez gwiazdek, lupy; raz na dobe (3%, suwak 0-20%), Przywolaj i Odwolaj zjawy w zakladce Swiat");
            Log.LogInfo("Rune World 0.40.624 – 0.40.580: Szlaki - podpowiedzi w panelu, zamkniete obszary z wypelnieniem i nazwa, styl strzalka, dlugosc trasy; Thurisaz - energia sciany takze przy wybranej runie; Upiorny Gon - boss po >=4 falach i 2,5 min, >=3 szkielety, boss x2 HP, koniec tylko po bossie/Odwolaj, mgla 60 m, kotwica przy brzegu; Mannaz - prawdziwe kamienie (bez obozow kupcow), koszt raz; Tiwaz - wyrazny pocisk; Lodowe ciecie - wybuch lodu; Ulv - widoczne miejsce, drzenie przy spojrzeniu, Hugin, log klienta, ok. 5 m, warczenie; Tiwaz - cel dokladnie w celowniku (woda, start z linii celownika); zaklecie obiektu - PPM 1,5 s zdejmuje, pozostaly czas na liscie i znaku; Olbrzym x2, ciemna sylwetka, gesta mgla, burza, blyskawice, ponury zew, wynurza sie i cofa; zjawy raz na dobe (0-20%), glosnosc zjaw w zakladce Swiat");
            Log.LogInfo("Rune World 0.40.624 – 0.40.579: kregi na scianie/suficie naprawde plasko (normalna zapisywana przy swiezym ZDO), zaklecie obiektu wyglada jak zwykly krag (ten sam znak i granica, 2 m, w punkcie celownika)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.578: zjawiska swiata - Ulv (wielki wilkolak na grani w gorach, patrzy i ucieka ku szczytowi) i Olbrzym na morzu (w burzy, znika we mgle); zakladka Swiat");
            Log.LogInfo("Rune World 0.40.624 – 0.40.577: z Ksiega w rece zwykle E dziala dla drzwi, zbierania/podnoszenia i skrzyn (poza ladowaniem runy); reszta jak 0.40.576");
            Log.LogInfo("Rune World 0.40.624 – 0.40.576: zaklecia obiektow – obciazenie konczy sie po 5 min takze w niewczytanej strefie, limit 5 ze wszystkich ZDO, przy dwoch znakach na obiekcie dziala jeden, dalekie znaki bez rysowania; Ksiega w rece przejmuje E (interakcje gry i napisy [E] wylaczone, obiekty Magii dzialaja, klucz KsiegaPrzejmujeEV1); przeglad 574/575 – Naudiz 2 m i wybuch Kenaz licza odleglosc takze do niewypuklych bryl (granice kolidera, nie 0 m), znak/krag na statku i wozku bez unoszenia nad pokladem, blokada E bez skanu co klatke, 4 przestarzale warunki SMOKE poprawione");
            Log.LogInfo("Rune World 0.40.624 – 0.40.575: Naudiz na murze/drzwiach odbija obrazenia tylko napastnikom w 2 m od zakletego obiektu (dalsi, np. lucznicy, nic); pale Thurisaz i balista Tiwaz bez zmian");
            Log.LogInfo("Rune World 0.40.624 – 0.40.574: Szlaki na serwerze dedykowanym – kreska zostaje po puszczeniu LPM (serwer bral ID gracza z ZNetPeer.m_playerID, ktorego gra nie wysyla = 0, i odrzucal kazda kreske; teraz ID z ZDO postaci); znaki zaklec obiektow w punkcie celownika przed widoczna siatka (nie w scianie / pod blatem), kregi na scianie tez; E w trakcie rzutu (Ksiega + LPM) na obiekt przyjmujacy rune nie otwiera stacji/drzwi (napis najechania ukryty); zaklecie obiektu wyglada jak krag (znak + granica 2 m) w punkcie celownika; wybuch kuli Kenaz rani stwory tuz obok (odleglosc do ciala), efekt naprawde w skali promienia");
            Log.LogInfo("Rune World 0.40.624 – 0.40.573: tooltipy przedmiotów, nazwy statusów, napisy HUD i stan Upiornego Gonu po angielsku; tryb EN w teście Księgi; szerszy przycisk Usuń w oknie kręgów.");
            Log.LogInfo("Rune World 0.40.624 – 0.40.563: nazwa Rune World (paczka RuneWorld, README po angielsku dla Thunderstore); GUID telnoza.magiaruniczna, MagiaRuniczna.dll i telnoza.magiaruniczna.cfg bez zmian");
            Log.LogInfo("Rune World 0.40.624 – 0.40.562: Szlaki na duzej mapie – przycisk 'Szlaki' (prawy gorny rog) otwiera pasek: LPM rysuje wygladzona linie (start przy koncu szlaku = ciag dalszy), PPM gumka (tylko kawalek pod kursorem, swoje; admin wszystkie), Ctrl+Z cofa wlasna ostatnia kreske; styl ciagla/kreskowana/kropkowana, 6 kolorow run z ciemnym obrysem, grubosc suwakiem 1-4 px co 0,25 (domyslnie 1,25 px); mapa i minimapa jedna siatka UI; serwer trzyma szlaki w pliku <swiat>.mr_szlaki obok zapisu swiata (bez ZDO) i rozsyla je wszystkim");
            Log.LogInfo("Rune World 0.40.624 – 0.40.561: Hugin zawsze przodem do gracza, ktory uruchomil pentagram (pozycja w ZDO pentagramu, ten sam obrot u wszystkich, tylko w poziomie; bez aktywujacego – przod kamienia); obrot modelu kruka z prefabu zachowany (przyczyna: byl zerowany), animacja bez root motion; awaryjnie HuginKorektaObrotuV1; napisy oltarza/slupa: energia raz (hover), stan i dolewanie nad linia runy, jeden font i rozmiar; Upiorny Gon: koniec tylko po pokonaniu bossa (boss zawsze, fale do jego smierci, awaryjnie swit bez graczy), upiory ida w glab ladu i atakuja kazdego stwora, kula ok. 1,5x dalej; granice kregow cienkie i delikatne (najechanie 0,10/0,03 m, spoczynek 0,035/0,018 m, Laguz i kopula bledsze); pinezki pentagramow na mapie (Siec Odyna / Pieczec, z ZDO przez serwer)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.560: zwoj w dloni podczas czytania widoczny dla wszystkich graczy (flaga mr_zwoj_czyta w ZDO postaci, zapas czasu, znika po koncu/przerwaniu/smierci/rozlaczeniu); bron z prawej reki wizualnie schowana na czas czytania");
            Log.LogInfo("Rune World 0.40.624 – 0.40.559: Zwoje Odyna – model zwoju od Artura (glb w DLL, wlasny czytnik, ~2,6 tys. trojkatow, 0,35 m, lezy z colliderem), w dloni podczas czytania; czytanie przytrzymaniem (ZwojPrzytrzymanieV1, 5 s) z paskiem, przerwanie bez zuzycia");
            Log.LogInfo("Rune World 0.40.624 – 0.40.558: Krag runiczny – nasycanie z przeplywu tyle Y/s, ile wolnego przeplywu (wspolne z panelem U); z eitru 30/s");
            Log.LogInfo("Rune World 0.40.624 – 0.40.557: panel zaklec (U) – Doladuj w trybie przeplywu laduje tyle Y/s, ile wolnego przeplywu (bez stalych 30/s); 0 albo blokada Ansuz = nic i komunikat; Krag runiczny bez zmian");
            // The ?. and ?? operators guard the config read. If UpiornyGon.BossOnCfg is null, the
            // hole prints False instead of throwing. BossChance is rounded by format 0.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.556: Upiorny Gon (etap 3) – boss z ostatnia fala (Koscany Olbrzym bez miecza / Topielczy Jarl, UpiornyGonBossV1 = {UpiornyGon.BossOnCfg?.Value ?? false}, szansa {UpiornyGon.BossChance:0}%), na brzeg wyrzuca wnetrznosci, worki krwi i kosci, mgla odplywa wczesniej po pokonaniu wszystkich; plyta pod upiorem nie nosi gracza; jedno losowanie na noc ({UpiornyGon.Chance:0}%), najwyzej 3 noce z rzedu i 7 nocy przerwy, Przywolaj/Odwolaj; Siec Odyna: pentagram 4 cm przed kamieniem, snop 10 m, zadanie do 20 min");
            // WalkersCfg is guarded the same way and falls back to False. UpiornyGonWalker.Patched
            // is printed as its current value, after UpiornyGonWalker.Apply ran earlier in Awake.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.555: Upiorny Gon (etap 2) – z mgly wychodza fale szkieletow, draugrow i upiorow, ida PO wodzie (nie tona, nie plywaja), na ladzie zostaja i walcza, z cofajaca sie mgla uciekaja i w niej znikaja (UpiornyGonUpioryV1 = {UpiornyGon.WalkersCfg?.Value ?? false}, haki {UpiornyGonWalker.Patched})");
            // ClaimSeconds / 60 turns seconds into minutes for display: 300 prints 5. OnCfg falls
            // back to False when the entry is null.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.554: Upiorny Gon (etap 1) – nocą przy spokojnym morzu zielona kula na morzu rosnie w chmure zielonej mgly i nadciaga ku brzegowi; zakladka Swiat w Ksiedze (UpiornyGonV1 = {UpiornyGon.OnCfg?.Value ?? false}); Siec Odyna: pinezka zadania na mapie i minimapie przez caly czas zadania, {MagiaOdynRules.ClaimSeconds / 60} min na odbior daru (OdynCzasNaOdbiorMin), pentagram przed czolem kamienia, snop swiatla nad kamieniem (OdynSnopSwiatlaV1)");
            // Each of the three entries falls back through ?? when null: 30 for the block time, 60
            // for the cooldown, and False for the switch. A null entry still yields a complete
            // line.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.553: kara za przeciazenie formy Ansuz w trybie przeplywu – blokada przeplywu {MagiaAnsuzPenalty553.BlockCfg?.Value ?? 30f:0} s i cooldown przemiany {MagiaAnsuzPenalty553.CooldownCfg?.Value ?? 60f:0} s (KaraPrzeciazeniaAnsuz553V1 = {MagiaAnsuzPenalty553.OnCfg?.Value ?? false}); dobrowolne wyjscie bez kary");
            Log.LogInfo("Rune World 0.40.624 – 0.40.552: Mannaz wykrywa do wyboru stwory, rudy, miejsca albo kamienie runiczne (kolko myszy); strefa ? na mapie zweza sie z ladowaniem; zasieg 50-100 m od punktu rzutu; znaczniki stworow mniejsze i wyzej; MannazMiejscaV1; zerwanie kregu PPM = impuls na wrogow (ZerwanieKreguV1)");
            Log.LogInfo("Rune World – 0.40.551: obciazenie po bindrunie trwa pelne 5 min (nie skraca go usuniecie kregu ani koniec efektu; zegar stoi bez postaci; zapis w danych postaci; BindrunaPelne5Min551V1)");
            Log.LogInfo("Rune World – 0.40.550: kotwice Raidho i znaki Pertho nie gasna przy braku przeplywu (wpis bez rozpadu, przy przekroczeniu padaja formy/przywolance, same kotwice = tylko ostrzezenie; RaidhoPerthoTrwaja550V1)");
            Log.LogInfo("Rune World – 0.40.549: przeplyw: formy Ansuz bez stalego obciazenia (wzrost od 0: 1 Y/s/min, z Shiftem 1,5; wiez Eihwaz x0,7 na wzroscie), przemiana od 1 Y/s wolnego (odmowa bez pobrania), bindruna 2 Y/s przez 5 min (odswiezanie, Emblemat bez), ostrzezenie zamiast blokady (ObciazenieFormIBindrun549V1)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.548: rozpoznawanie run: Laguz/Naudiz z przeciecia pnia, Eihwaz->Ansuz i Tiwaz/Thurisaz->Fehu z budowy, niepewna bindruna daje nie rozpoznano zamiast cudzej runy (RunyRozpoznawanie548V1), test macierzy pomylek 548");
            Log.LogInfo("Rune World 0.40.624 – 0.40.547: Siec Odyna: wir z czastek aktywnego portalu na pentagramie (srodek, plaszczyzna i srednica znaku), smuga laczenia z malych zlotych portali, Hugin siedzi na szczycie kamienia i jest widoczny; kula Kenaz leci do trafienia (bezpiecznik 300 m / 15 s, wybuch zamiast znikania), wybuch 1,2-3,5 m z ladowaniem (do 4,5 m z nasyceniem), przy 0 ladunkach bez rzutu; Dagaz rozwiewa mgle tylko do krawedzi kregu");
            Log.LogInfo("Rune World 0.40.624 – 0.40.546: kolo i kwadrat jak pentagram - wybrany kolor run, a przy KolorRunV1 = 0 zloto linii rysowania; jednakowe liczby najechania wszystkich znakow");
            Log.LogInfo("Rune World 0.40.624 – 0.40.545: Siec Odyna: zbieranie 150 Y jako obciazenie przeplywu (najwyzej 12,5 Y/s = 12 s, nie ponad wolny przeplyw), do 5 m od kamienia, zlote iskry od gracza do pentagramu");
            Log.LogInfo("Rune World 0.40.624 – 0.40.544: Siec Odyna: polaczenie pentagramu z przeplywu (150 Y, stoj przy kamieniu), powod braku polaczenia na pasku i w logu, Odczytaj runy zablokowane przy aktywnym pentagramie; pentagram bez wybranego koloru zloty jak linia rysowania");
            Log.LogInfo("Rune World 0.40.624 – 0.40.543: Siec Odyna: 5 minut na odbior daru (pentagram i Hugin trzymane, po wykonaniu nic nie lamie, 20 min od odbioru albo konca okna), jedna bron od nowa po smierci, Oko sokola 50/60/70/85/100 m wg bossow");
            Log.LogInfo("Rune World 0.40.624 – 0.40.542: Krag runiczny w skorze okna gry (czcionki z polskimi literami, 32/20/18, jeden kolor opisu z obrysem, ikony 64, koszt w prawej kolumnie, podpowiedzi w dolnym pasku); Siec Odyna: smierc nie przerywa (poza bez smierci), wir bez podwojnego liczenia, mlotek/wedka poza ofertami");
            Log.LogInfo("Rune World 0.40.624 – 0.40.541: rozpoznawanie run: Fehu/Wunjo i Ansuz/Laguz rozstrzygane budowa rysunku (RunyParyBudowaV1), test macierzy pomylek; foka.krok z zapasem, sonda dzwieku czeka na opoznienie ZSFX, log Ansuz z przeplywu bez powtorzen, glaz trolla wprost z troll_throw_projectile + log widocznosci");
            Log.LogInfo("Rune World 0.40.624 – 0.40.540: skok Poszukiwacza przodem w poziomym kierunku lotu (obrót ciała po ruchu gry, synchronizowany)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.540: dzwieki Ansuz z jawnych prefabow sfx_* (bron stworow: listy z SharedData), odmiana/ladowanie/skrzydla, sfora bez losowego wycia, glaz trolla widoczny (siatka gry), kruk wraca z glebokiej wody");
            Log.LogInfo("Rune World 0.40.624 – 0.40.524: Ehwaz w trybie przeplywu – opor wiezi nic nie kosztuje (bez poboru co klatke); Pertho lista 150/700 w Y przy przeplywie; panel slupa mowi energia/energii zamiast eitr przy przeplywie; EnergiaZakresV1 2-4 dziala jak 5 (pelny przeplyw, takze Ansuz), 0-1 eitr; udzwig Eihwaz bez zmian");
            Log.LogInfo("Rune World 0.40.624 – 0.40.523: Ansuz w trybie przeplywu – stale obciazenie formy (mniej wolnego przeplywu): wilk/troll 2 Y/s, kruk/waz/smok i inne 3 Y/s (x wiez Eihwaz 0,7), bez wody/burzy x2,5 i bez Shift; wzrost plynny 0,5 Y/s na minute, z Shiftem 1 Y/s na minute (zastepuje +1,5 za pelna minute i Shift kruka co 20 s), zero po powrocie do czlowieka; Tiwaz bez kolka przy znaku; Uruz LPM: wytrzymalosc + szybsza regeneracja; Wunjo: podpis odnawiania z nazwa Wunjo; Gebo-Dawca w przeplywie nie oddaje energii graczowi");
            Log.LogInfo("Rune World 0.40.624 – 0.40.522: Ansuz w trybie przeplywu – forme obciaza tylko czas w postaci (+1,5 Y/s za pelna minute) i Shift kruka (+0,5 Y/s za 20 s); dawny koszt eitru na sekunde (kruk/waz 5 Y/s x Shift x woda/burza x Eihwaz, wilk 2, smok 3, inne formy) nie obciaza przeplywu; laska 5 s zaczyna sie od nowa po zdjeciu wpisu, gdy reszta miesci sie w przeplywie; napisy \"za malo przeplywu\" zamiast \"koniec eitru\"; Laguz na lodzi: wiatr w plecy w kregu (zapas +20% od wiekszego z: obecny ciag albo ciag z wiatrem w plecy), ciemniejsza obrecz i kopula; kregi: znak podswietla sie tylko celownikiem na znaku (bez stozka 12 st., przejscia i pelnej obecnosci przy miganiu <= 15 jednostek); efekty gry z run bez ZDO (wyjscie z krypty bez czekania 25 s)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.521: w trybie przeplywu (EnergiaZakresV1 >= 2) Ksiega nie dodaje puli do maks. eitru ani regeneracji z run – eitr gry jak w czystej grze; tryb eitru bez zmian; limity 2500 / 160/s zostaja");
            Log.LogInfo("Rune World 0.40.624 – 0.40.520: bez System.ValueTuple (SMOKE dziala w grze; Straznik IL blokuje build), licznik energii Oltarza lotu na statku (karta nad wskaznikiem statku) i w hoverze, ikona Przetwornika esencji z modelu, Krag runiczny o polowe mniejszy (srednica 1 m)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.519: maszyny Smelter (huta, piec, wypalarka, kolowrotek, wiatrak, rafineria eitru...) w aktywnym kregu Kenaz pomijaja zablokowany dym i wymog dachu; poza Kenaz jak w grze; Fehu bez zmian");
            Log.LogInfo("Rune World 0.40.624 – 0.40.518: pasek skrotow – \"dolej energie\" zamiast \"dolej eitr\" (tylko etykieta)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.517: utrzymanie liczy kregi z indeksu (bez przejscia po wszystkich ZDO; wlasne flagi zgaszenia), Fehu czysci wpisy huty po jej zniszczeniu; obciazenia rosnace z czasem: Naudiz +0,5 Y/s co 10 s, strumienie Berkano/Othala/Jeran/Fehu +0,5 co 15 s, przywolance +0,5 co 2 min (do 2x), Eihwaz +1 po 90 s, Uruz +10% na minute, wiez Ehwaz +0,5 co 5 min, kruk z Shiftem +0,5 co 20 s");
            Log.LogInfo("Rune World 0.40.624 – 0.40.516: ekran ladowania Valheim (wejscie do swiata, portal, teleport, podroz Raidho, sen) chowa kule przeplywu i inne nakladki Magii na wierzchu (pasek Y, podpowiedzi klawiszy, status medytacji, rysowanie run, paski rezerwy Algiz/Dance, napisy Ksiegi, podpowiedzi, listy i ladowanie run); po ekranie wracaja; Fehu: miganie 30 s przed limitem, komunikat konca kregu, dziennik huty; utrzymanie goscia liczy tez wlasne kregi lokalnie; Ansuz przemiana 1,5 Y/s na minute (ObciazeniePrzemianyYnaMinuteV2); Isaz wiazka +1 Y/s co 5 s ciaglego strumienia");
            // CircleLifetime.WarnUnits is read after CircleLifetime.Bind near the top of Awake.
            // Format 0 prints it rounded to a whole number.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.515: miganie ostrzegawcze kregow od JEDNOSTEK puli (MiganieOstrzezenieJednostkiV1 = {CircleLifetime.WarnUnits:0}, 0 = bez migania; migracja z MiganieOstrzezenieSekundyV1): Othala (pula w jednostkach: ulamek czasu x pelne odnowienie, L4 120 s = 120), Kenaz i Berkano (dawniej 40% puli, Kenaz tez < 25) - Gebo Dawca trzymajacy 40 nie wywoluje migania");
            Log.LogInfo("Rune World 0.40.624 – 0.40.514: poprawki po SMOKE z serwera dedykowanego – stara zbroja Raidho pokazuje Juczny szlak P2 przed zalozeniem (migracja z zapisanej runy), efekt/poziom/Esencja/wl. zaklecia i amuletu przezywaja ulepszenie na stole, testy wygladu i dzwieku na serwerze bez grafiki = SKIP, test 0.37.37 na wersje danych 2, diagnostyka lopaty Kenaz; ikona zakletego przedmiotu z jedna runa (czerwona po prawej swieci, gdy aktywny); Othala miga dopiero przy <= 15 s (od 0.40.515: 15 jednostek puli)");
            // MagiaEnchantLevels values are read after its Bind a little earlier. The costs print
            // without a format string, RefundShare with 0.##, and the two carry caps with 0.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.513: nowe zaklinanie – jeden efekt runy na przedmiot z poziomami P1-P3 (Esencja P2 {MagiaEnchantLevels.CostP2}, P3 {MagiaEnchantLevels.CostP3}, przestrojenie {MagiaEnchantLevels.RetuneCost}, zwrot zmiany runy {MagiaEnchantLevels.RefundShare:0.##}), migracja starych zaklec na P2 (zbroja Raidho -> Eihwaz Juczny szlak), udzwig zaklec max {MagiaEnchantLevels.EnchantCarryCap:0}, limit koncowego udzwigu {MagiaEnchantLevels.TotalCarryCap:0}; amulet i pierscien dzialaja po zalozeniu; U = panel zakletych przedmiotow bez Ksiegi; Alt + 1 / Alt + 2 usuniete (wolne dla Extra Slots); ikony z runa i blaskiem");
            Log.LogInfo("Rune World 0.40.624 – 0.40.475: Isaz E (koncentracja i kopanie) z PRZEPLYWU jako jedna trzymana wiazka - kopanie placi tym samym odbiorca w ksiedze przeplywu co wiazka (strumien:Isaz), wiazka nie gasnie Brak Eitru przy wolnym przeplywie; liczby, klucze i zakresy bez zmian");
            Log.LogInfo("Rune World 0.40.624 – 0.40.463: HUD Uruz - jedna krotka linia \"Uruz: odpornosc 10% - wlano 162/600\" z ciemnym obrysem nad paskiem pod celownikiem, bez nachodzenia na pasek klawiszy i panel zdrowia; druga linia instrukcji usunieta (klawisze w pasku klawiszy), szczegoly w podpowiedzi efektu; bez nowego klucza");
            Log.LogInfo("Rune World 0.40.624 – 0.40.464: ladowanie rzutow BEZ BAZY - efekt od zebranego wiecej niz 1 Y (Eihwaz, Algiz, Thurisaz, Laguz, kregi, Sowilo, wycie Wunjo, Hagalaz, Mannaz), sila rosnie z zebranym Y od zera, komunikat tylko przy 1 Y lub mniej");
            Log.LogInfo("Rune World 0.40.624 – 0.40.462: SMOKE - HasMember bez AmbiguousMatchException (TryHarvest), kazda grupa asercji w try/catch (SmokeCrash), koncowa linia SMOKE: ALL PASS albo SMOKE: N FAIL; bez zmiany zachowania gry, bez nowego klucza");
            Log.LogInfo("Rune World 0.40.624 – 0.40.461: ikony listy amuletow w panelu stacji run wieksze (do 64 px, najwyzej 30% szerokosci wiersza; Nasycanie i Przemiana), tylko uklad, bez nowego klucza");
            Log.LogInfo("Rune World 0.40.624 – 0.40.472: Thurisaz: poszerzanie granicy kolkiem rosnie Z ZEBRANEJ doplaty na biezaco (nie dopiero po zebraniu calosci), granica postawiona OD ILOSCI > 1 Y (ScianaOdIlosciV1 domyslnie wlaczony, zakres 5): szerokosc z zebranego Y, pula startowa = zebrane Y, napis tylko zebrane Y i szerokosc; limit puli sciany ScianaPulaMaksV1 (0 = bez limitu), Fehu i Jeran bez zmian");
            Log.LogInfo("Rune World 0.40.624 – 0.40.460: naprawa regresji 0.40.432+: ladowanie wyznacza moc, nie prog wszystko-albo-nic (Eihwaz, Algiz stwor, Thurisaz salwa, krag Kenaz/Tiwaz/Berkano/Jeran/Fehu/Shelter/Wunjo/Sowilo): wczesne puszczenie daje slabszy efekt za zebrany przeplyw (CastFlowRules.PartialCharge), bez nowego klucza");
            // The conditional operator picks one of two fixed phrases from
            // MagiaCastFlow.IsazShapeOn as it stands after the Binds above. The next two lines do
            // the same for MannazOn and HagalazOn.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.459: Isaz (rzezbienie terenu) placi przeplywem, koszt dotkniecia zbierany podczas przytrzymania LPM (klucz RzezbienieIsazZPrzeplywuV1, domyslnie wlaczony, zakres 5): {(MagiaCastFlow.IsazShapeOn ? "aktywny" : "nieaktywny (zakres < 5 albo klucz wylaczony)")}");
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.458: Mannaz (skan) placi przeplywem, koszt oczekujacy po puszczeniu LPM bez trzymania (klucz RzutMannazZPrzeplywuV1, domyslnie wlaczony, zakres 5): {(MagiaCastFlow.MannazOn ? "aktywny" : "nieaktywny (zakres < 5 albo klucz wylaczony)")}");
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.457: Hagalaz (przywolanie) placi przeplywem, koszt oczekujacy po puszczeniu LPM bez trzymania (klucz RzutHagalazZPrzeplywuV1, domyslnie wlaczony, zakres 5): {(MagiaCastFlow.HagalazOn ? "aktywny" : "nieaktywny (zakres < 5 albo klucz wylaczony)")}");
            Log.LogInfo("Rune World 0.40.624 – 0.40.456: osobne klawisze noszenia: lewy Alt + 1 naszyjnik/amulet/wisior, lewy Alt + 2 pierscien (Alt + 3 wolny), U bez zmian; klucz OsobneKlawiszeNoszeniaV1 (klient, domyslnie wlaczony); Alt + 1/2 nie uzywa slotow 1-2 paska gry");
            // MagiaEnergy.FlowRefundOn is read after BindFlowRefund, so the printed phrase
            // reflects the stored setting at startup.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.455: zwrot po wlewie z przeplywu (Gebo, slup, oltarz) nie tworzy eitru gry (klucz ZwrotPoWlewieZPrzeplywuV1, domyslnie wlaczony, od zakresu 2): {(MagiaEnergy.FlowRefundOn ? "aktywny" : "nieaktywny (zakres < 2 albo klucz wylaczony)")}");
            Log.LogInfo("Rune World 0.40.624 – 0.40.454: pierscien w osobnym slocie noszenia (Trinket): mozna nosic razem z amuletem/wisiorem/naszyjnikiem, jeden pierscien naraz, obie runy dzialaja (Active i Active2); U przelacza oba (bez nowego klucza)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.453: Pierscien z czarnego metalu ma jedna rune (drugi slot usuniety: bez mr_amulet_runa2/mr_amulet_slot, bez przelaczania U, Przemiana zmienia jedyna rune), pojemnosc 200 (bez nowego klucza)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.452: asercje startowe SMOKE po domyslnie wlaczonych kluczach z 0.40.441 (KeyOk, bez FAIL, bez skutkow ubocznych) i linia startowa z zakresem energii oraz stanem 17 kluczy nasycania/strumieni/obciazen (bez nowego klucza)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.445: Przemiana runy (stol run, 50) z PRZEPLYWU (PrzemianaRunZPrzeplywuV1 domyslnie wlaczony, zakres 5): przytrzymanie przycisku zbiera 50 Y z wolnego przeplywu, po zebraniu przemiana, puszczenie wczesniej rozprasza, ladunki bez zmian, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.444: dodatki LPM (Hagalaz, Mannaz, Ehwaz, Eihwaz zryw i udzwig) z PRZEPLYWU (DodatkiLpmZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt oczekujacy po kliknieciu bez trzymania, akcja i ladunek po zebraniu calosci, brak postepu 3 s rozprasza, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.443: Thurisaz: poszerzanie granicy kolkiem z PRZEPLYWU (PoszerzanieThurisazZPrzeplywuV1 domyslnie wlaczony, zakres 5): ta sama doplata (6 Y za metr) zbiera sie z wolnego przeplywu po kliknieciu, granica rosnie po zebraniu calosci, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.442: Dagaz z PRZEPLYWU (RzutDagazZPrzeplywuV1 domyslnie wlaczony, zakres 5): oczyszczenie 20 Y i banka 40 Y zbierane z wolnego przeplywu podczas przytrzymania LPM, efekt przy puszczeniu tylko przy pelnym koszcie, ladunki bez zmian, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.441: domyslnie WLACZONE klucze nasycania, strumieni i obciazen (Nasycanie Kenaz/Tiwaz/Sowilo/Thurisaz/Laguz, Strumien Naudiz/Othala/Berkano/Jeran/Fehu/Isaz/Uruz, ObciazenieV1, ObciazenieStworyV1, NasycanieGolemV1, PrzejecieEhwazV1): sama zmiana wartosci domyslnej, zakresy bez zmian");
            Log.LogInfo("Rune World 0.40.624 – 0.40.440: Kenaz: poszerzanie kregu kolkiem z PRZEPLYWU (PoszerzanieKenazZPrzeplywuV1 domyslnie wlaczony, zakres 5): ta sama doplata w Y zbiera sie z wolnego przeplywu po kliknieciu, promien rosnie po zebraniu calosci, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.439: Naudiz z PRZEPLYWU (NaudizZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt na sekunde (liczby bez zmian) w Y z wolnego przeplywu co klatke trzymania LPM, start bez eitru, brak przeplywu konczy zaklecie jak dawny brak eitru, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.438: Isaz: kopanie terenu z PRZEPLYWU (KopanieIsazZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt kopniecia (0,40-0,75 x promien/bazowy, liczby bez zmian) w Y zbierany z wolnego przeplywu w trakcie kopania, kopniecie po zebraniu calego kosztu, wiazka (strumien) bez zmian, eitr kopania nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.437: Gebo z PRZEPLYWU (RzutGeboZPrzeplywuV1 domyslnie wlaczony, zakres 5): postawienie kregu (koszt 15, liczba bez zmian) w Y zbierane z wolnego przeplywu podczas przytrzymania LPM, krag po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, wlew E bez zmian, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.436: Laguz z PRZEPLYWU (RzutLaguzZPrzeplywuV1 domyslnie wlaczony, zakres 5): fala LPM (ShoveCost wg poziomu i ladunku) i postawienie znaku (40) w Y zbierane z wolnego przeplywu podczas przytrzymania, liczby bez zmian, fala z ladunkiem na jaki wystarcza zebrane, minimalny klik 0,12 s bez zmian, NasycanieLaguzV1 i wlew bez zmian, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.435: Ingwaz z PRZEPLYWU (RzutIngwazZPrzeplywuV1 domyslnie wlaczony, zakres 5): postawienie znaku (koszt 40, liczba bez zmian) w Y zbierane z wolnego przeplywu podczas przytrzymania LPM, znak po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, wlew E bez zmian, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.434: Thurisaz z PRZEPLYWU (RzutThurisazZPrzeplywuV1 domyslnie wlaczony, zakres 5): salwa LPM (12 + 18 x ladunek) i postawienie granicy (20 + 6 x metr ponad start) w Y zbierane z wolnego przeplywu podczas przytrzymania, liczby bez zmian, po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, salwa z NasycanieThurisazV1 i uwolnienie granicy bez zmian, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.433: przywolanie Algiz z PRZEPLYWU (RzutAlgizZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt w Y (ta sama liczba co dotad: baza 40/60/80/100 + 60/80/100/120 za ladowanie, rój 120) zbierany z wolnego przeplywu podczas przytrzymania LPM, ladowanie (gwiazdki, czas) bez zmian, stwor po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, Golem z NasycanieGolemV1 bez zmian, eitr gry nietkniety");
            Log.LogInfo("Rune World 0.40.624 – 0.40.391: rzut kregu Tiwaz z PRZEPLYWU (RzutKregTiwazZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.392: rzut kręgu Berkano z PRZEPLYWU (RzutKregBerkanoZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.393: rzut kręgu Jeran z PRZEPLYWU (RzutKregJeranZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.394: rzut kręgu Fehu z PRZEPLYWU (RzutKregFehuZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.395: rzut kręgu Calming z PRZEPLYWU (RzutKregCalmingZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.396: rzut kręgu Shelter z PRZEPLYWU (RzutKregShelterZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.300: wyglad medytacji (MedytacjaWygladV1, domyslnie wlaczony, lokalny): unoszenie do 0,35 m, pentagram, pierscien, poswiata, iskry do 120, do 8 run krazacych, 1 swiatlo do 6 m, Ksiega ze zmiennymi runami; stan w ZDO gracza mr_med (0-10), widoczny dla innych w 80 m");
            Log.LogInfo("Rune World 0.40.624 – 0.40.301: lot statku nie konczy sie sam nad ladem (StatekLotGruntNieKonczyV1 domyslnie wlaczony); koniec lotu: klawisz Backspace (1 s) albo klawisz w dol na gruncie; dodatkowe klawisze PageUp i PageDown");
            Log.LogInfo("Rune World 0.40.624 – 0.40.311: samouczek Ksiegi: strona Statek z lista sterowania statkiem (klawisze z ustawien lotu, czego nie naciskac przy sterze); tylko tekst, zachowanie lotu bez zmian");
            // The prefix comes from PluginName and PluginVersion; the rest of the text is fixed.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.299: start puli kregow z przeplywu w zakresie 5 (StartPuliZNasycaniaV1 domyslnie wlaczony): Kenaz, Tiwaz, Thurisaz, Berkano, Jeran, Fehu zaczynaja z najwyzej 1 s wolnego przeplywu");
            // Same pattern: the constants form the prefix, and no configuration is read by this
            // line.
            Log.LogInfo($"{PluginName} {PluginVersion} – 0.40.293: kotwica statku w Oltarzu lotu: zakotwiczony statek stoi w miejscu (takze w powietrzu), koszt jednorazowy z puli oltarza (StatekKotwicaKosztV1 = 100), zdjecie za darmo (StatekKotwicaV1 domyslnie wlaczony)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.292: przycisk Moc w Ksiedze (zakladka Eitr): administrator przelacza zakres eitr/Juga dla wszystkich, kazdy gracz ustawia predkosc przeplywu u siebie (PrzyciskMocV1 domyslnie wlaczony, domyslny zakres bez zmian)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.278: S4.3 Golem Algiz ladowany z przeplywu zamiast eitru (NasycanieGolemV1, cena 400, domyslnie wylaczone, zakres 3)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.277: S4.2 stwory Algiz i Hagalaz jako obciazenie przeplywu zamiast rezerwy eitru (ObciazenieStworyV1, domyslnie wylaczone, zakres 4 i ObciazenieV1)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.276: S4.1 obciazenia: formy Ansuz (kruk, wilk, smok, waz) zajmuja przeplyw zamiast eitru (ObciazenieV1, domyslnie wylaczone, zakres 4)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.274: znaki kształtu (koło, kwadrat, pentagram) w dokładnie wybranej barwie (ZnakiBarwaDokladnaV1)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.270: Isaz: starozytny miecz/helm (zardzewialy metal) jako zloze, dziennik odrzuconych celow (WiazkaStarozytnyMetalV1)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.249: wąż morski: ryba w 0,5 m od ciała trafia od razu do ekwipunku (klucz WazRybaDoEkwipunkuV1)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.273: dawca Gebo doladowuje tez Othale (czas zamiast puli; klucz ZasilanieOthalaV1, domyslnie wlaczony)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.272: S3.7c wygląd nasyconej kuli Kenaz (NasycanieKulaWygladV1, domyślnie wyłączone, lokalny: rdzeń ×1,6, powłoka ×2, ślad ≤24, iskry ≤120, światło ≤14 m)");
            Log.LogInfo("Rune World 0.40.624 – 0.40.271: lot statkiem tylko z klawiszy sternika (StatekLotBezAutoWysokosciV1, domyslnie wlaczony) + dziennik zderzen (StatekLotDziennikZderzenV1)");
            // Last line of Awake. After it returns, Unity calls Start once and then Update on
            // every frame.
            Log.LogInfo("Rune World 0.40.624 – 0.40.263: S3.6c: okno rytmu strzalow z ladunkow (ChargeBurstWindowV1, domyslnie 0)");
        }
    }
}
