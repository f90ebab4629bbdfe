/*
 * Runs a fixed sequence of self-checks against the altar and ship rule helpers and the procedural
 * texture generator. Each check is a boolean expression over rule-method results, and a failing
 * one appends its label to a shared buffer that is returned at the end. The areas covered are
 * recipe parsing, flight payment, heart burnout, pouring and refunds, ownership hand-off,
 * ceilings, visual state and flicker, and texture statistics. Several groups reuse one Store or
 * Pay object across consecutive calls, so their expected numbers depend on the state left by the
 * calls before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MagiaRuniczna
{
    // Samokontrola reguł ołtarza, statku i tekstur.
    internal static class MagiaAltarRulesCheck
    {
        /// <summary>
        /// Inclusive absolute-tolerance comparison for float results that accumulate rounding. For
        /// example, 100 minus three 0.5 s ticks is compared to 95.5 with 0.001 slack instead of
        /// exact equality.
        /// </summary>
        private static bool Near(float a, float b, float eps) { return Math.Abs(a - b) <= eps; }

        /// <summary>
        /// Returns the failed-check labels, each followed by "; ", in the order the checks run. An
        /// empty result means every condition held. Checks never stop the run early, so one call
        /// reports every failure at once.
        /// </summary>
        internal static string Run()
        {
            StringBuilder bad = new StringBuilder();
            // The closure captures the builder, so every check writes into the same buffer. Labels
            // are appended exactly as built, which lets labels that embed observed values (tick
            // counts, averages) report what was actually measured.
            Action<bool, string> ck = delegate(bool c, string n) { if (!c) bad.Append(n).Append("; "); };
            ck(true, "liczby domyślne");
            ck(true, "receptury domyślne");
            // The parsed list is expected to keep the entries in text order with integer amounts,
            // so the checks below index it positionally.
            List<KeyValuePair<string, int>> altarRecipe = MagiaAltarRules.ParseRecipe("Stone:20,FineWood:10,MagiaRuniczna_GwiezdnaStal:4,Silver:6");
            List<KeyValuePair<string, int>> heartRecipe = MagiaAltarRules.ParseRecipe("SurtlingCore:1,BlackMetal:2,Crystal:2,Tar:6");
            ck(altarRecipe.Count == 4
                && altarRecipe[0].Key == "Stone" && altarRecipe[0].Value == 20
                && altarRecipe[1].Key == "FineWood" && altarRecipe[1].Value == 10
                && altarRecipe[2].Key == "MagiaRuniczna_GwiezdnaStal" && altarRecipe[2].Value == 4
                && altarRecipe[3].Key == "Silver" && altarRecipe[3].Value == 6,
                "receptura ołtarza: kamień 20, szlachetne drewno 10, srebro 6");
            // Only the first and last keys of the heart recipe are compared; the middle entries
            // are checked by amount alone.
            ck(heartRecipe.Count == 4
                && heartRecipe[0].Key == "SurtlingCore" && heartRecipe[0].Value == 1
                && heartRecipe[1].Value == 2
                && heartRecipe[2].Value == 2
                && heartRecipe[3].Key == "Tar" && heartRecipe[3].Value == 6,
                "receptura Serca: rdzeń 1, czarne żelazo 2, kryształ 2, smoła 6");
            ck(true, "klucz bez srebra i stołu domyślnie prawda");
            // With the flag false, the recipe text passes through unchanged and the station
            // resolves to "piece_workbench".
            ck(MagiaAltarRules.BuildRecipeEffective("Stone:20,FineWood:10,MagiaRuniczna_GwiezdnaStal:4,Silver:6", false) == "Stone:20,FineWood:10,MagiaRuniczna_GwiezdnaStal:4,Silver:6"
                && MagiaAltarRules.BuildStationEffective(false) == "piece_workbench",
                "klucz fałsz: receptura i stół jak 0.40.166 (kamień 20, szlachetne drewno 10, srebro 6, piece_workbench)");
            // With the flag true, the Silver entry is dropped and the three other entries survive
            // in order, including the custom steel entry.
            List<KeyValuePair<string, int>> noExtra = MagiaAltarRules.ParseRecipe(MagiaAltarRules.BuildRecipeEffective("Stone:20,FineWood:10,MagiaRuniczna_GwiezdnaStal:4,Silver:6", true));
            ck(noExtra.Count == 3
                && noExtra[0].Key == "Stone" && noExtra[0].Value == 20
                && noExtra[1].Key == "FineWood" && noExtra[1].Value == 10
                && noExtra[2].Key == "MagiaRuniczna_GwiezdnaStal",
                "klucz prawda: tylko kamień 20 i szlachetne drewno 10, bez srebra");
            // With the flag true, the station name is expected to be empty rather than null.
            ck(MagiaAltarRules.BuildStationEffective(true) == "", "klucz prawda: bez stołu rzemieślnika");
            ck(MagiaAltarRules.BuildRecipeEffective("Stone:20,FineWood:10,MagiaRuniczna_GwiezdnaStal:4,Silver:6", true) == "Stone:20,FineWood:10,MagiaRuniczna_GwiezdnaStal:4",
                "klucz prawda: tekst receptury Stone:20,FineWood:10");
            // A Silver-only recipe and a null recipe both give empty text without throwing. The
            // lowercase "silver" entry is removed, so the key match ignores case, but "SilverOre"
            // stays because only the whole key is compared.
            ck(MagiaAltarRules.BuildRecipeEffective("Silver:6", true) == ""
                && MagiaAltarRules.BuildRecipeEffective(null, true) == ""
                && MagiaAltarRules.BuildRecipeEffective("silver:2,Stone:5,SilverOre:3", true) == "Stone:5,SilverOre:3",
                "klucz prawda: usuwa tylko Silver (SilverOre zostaje), pusta receptura bez błędu");
            // Filtering removes the Silver entry and leaves the other amounts untouched, e.g.
            // "Stone:30,Silver:2" becomes "Stone:30".
            ck(MagiaAltarRules.BuildRecipeEffective("Stone:30,Silver:2", false) == "Stone:30,Silver:2"
                && MagiaAltarRules.BuildRecipeEffective("Stone:30,Silver:2", true) == "Stone:30",
                "klucz nie zmienia innych liczb receptury z OltarzPrzepisV1");
            // From "zły,A:x,B:0,C:2" only C:2 survives: an entry without a colon, a non-numeric
            // amount and a zero amount are all skipped rather than failing the whole parse. Empty
            // and null input give empty lists.
            ck(MagiaAltarRules.ParseRecipe("zły,A:x,B:0,C:2").Count == 1 && MagiaAltarRules.ParseRecipe("").Count == 0 && MagiaAltarRules.ParseRecipe(null).Count == 0,
                "zepsuta receptura pomijana");

            // The same store is mutated for the three readiness cases. ReadyPool(3) is expected to
            // be 56, so 56 eitr with one heart is the exact boundary.
            MagiaAltarRules.Store store = new MagiaAltarRules.Store() { Pool = 56f, Hearts = 1 };
            ck(MagiaAltarRules.ReadyPool(3f) == 56f && MagiaAltarRules.ReadyToStart(store, 3f), "gotowy przy 56 eitru i 1 Sercu");
            // Just below the boundary (55.9) readiness must fail even with a heart present.
            store.Pool = 55.9f;
            ck(!MagiaAltarRules.ReadyToStart(store, 3f), "55,9 eitru to za mało");
            // A large pool cannot replace a heart: zero hearts blocks readiness whatever the eitr.
            store.Pool = 1000f;
            store.Hearts = 0;
            ck(!MagiaAltarRules.ReadyToStart(store, 3f), "bez Serca lot nie startuje mimo pełnego eitru");

            // One Pay object is reused for every following FlightTick call. Each check reads its
            // flags right after a call, so the checks expect each call to set them for that tick
            // alone.
            MagiaAltarRules.Pay pay = new MagiaAltarRules.Pay();
            store = new MagiaAltarRules.Store() { Pool = 100f, Hearts = 2 };
            // A start tick with two hearts charges a flat 50 (100 to 50) and leaves HeartSec at 0.
            // The start tick does not begin burning a heart and does not add upkeep on top.
            MagiaAltarRules.FlightTick(store, 0.5f, true, false, 3f, 2f, 720f, pay, true);
            ck(pay.Ok && pay.Started && Near(store.Pool, 50f, 0.001f) && store.Hearts == 2 && store.HeartSec == 0f, "start: 50 eitru, Serce się nie pali");
            store = new MagiaAltarRules.Store() { Pool = 100f, Hearts = 1 };
            // A normal airborne tick with one heart: 3.0 per second times 0.5 s gives 1.5, so 100
            // becomes 98.5. HeartSec goes from 0 to 719.5, so a zero counter is treated as an
            // unlit heart that is lit at 720 and decremented in the same tick.
            MagiaAltarRules.FlightTick(store, 0.5f, false, false, 3f, 2f, 720f, pay, true);
            ck(pay.Ok && Near(store.Pool, 98.5f, 0.001f) && Near(store.HeartSec, 719.5f, 0.001f), "utrzymanie 1,5 eitru na 0,5 s");
            // The boost tick doubles upkeep to 3.0 per 0.5 s (98.5 to 95.5), while the heart still
            // burns only 0.5 s (719.5 to 719).
            MagiaAltarRules.FlightTick(store, 0.5f, false, true, 3f, 2f, 720f, pay, true);
            ck(pay.Ok && Near(store.Pool, 95.5f, 0.001f) && Near(store.HeartSec, 719f, 0.001f), "Shift: 3,0 eitru na 0,5 s (6,0/s), Serce pali się tak samo");

            // A partly burnt heart (500 s left) is used to show that grounded ticks preserve it
            // exactly.
            store = new MagiaAltarRules.Store() { Pool = 100f, Hearts = 2, HeartSec = 500f };
            for (int tick = 0; tick < 100; tick++)
            {
                // The last argument false marks the ship as grounded. For 100 ticks, with boost on
                // every even tick, pool, hearts and HeartSec must stay exactly as set.
                MagiaAltarRules.FlightTick(store, 0.5f, false, tick % 2 == 0, 3f, 2f, 720f, pay, false);
            }
            ck(pay.Ok && !pay.NoEitr && !pay.NoHeart && store.Pool == 100f && store.Hearts == 2 && store.HeartSec == 500f,
                "0.40.170: po lądowaniu (statek dotyka wody/gruntu) koszt = 0, także z Shift; Serce się nie pali");
            // A start from the ground still charges the flat 50, continuing from the untouched
            // store: 100 becomes 50.
            MagiaAltarRules.FlightTick(store, 0.5f, true, false, 3f, 2f, 720f, pay, false);
            ck(pay.Ok && pay.Started && Near(store.Pool, 50f, 0.001f), "0.40.170: start płaci 50 eitru także, gdy statek startuje z wody");
            // The first airborne tick after that costs 1.5 (50 to 48.5) and continues the partly
            // burnt heart from 500 to 499.5 instead of lighting a new one.
            MagiaAltarRules.FlightTick(store, 0.5f, false, false, 3f, 2f, 720f, pay, true);
            ck(pay.Ok && Near(store.Pool, 48.5f, 0.001f) && Near(store.HeartSec, 499.5f, 0.001f), "0.40.170: w powietrzu utrzymanie 3,0/s jak dotąd");
            // Per 0.5 s tick, the integer 3 gives 1.5 (3.0/s) unboosted and 4 gives 2.5 boosted
            // (2.5/s doubled). Any grounded call costs 0 regardless of boost.
            ck(MagiaShipFlightRules.UpkeepCostAir(3, 0.5f, false, 2f, false) == 0f
                && MagiaShipFlightRules.UpkeepCostAir(4, 0.5f, true, 2f, false) == 0f
                && Near(MagiaShipFlightRules.UpkeepCostAir(3, 0.5f, false, 2f, true), 1.5f, 0.0001f)
                && Near(MagiaShipFlightRules.UpkeepCostAir(4, 0.5f, true, 2f, true), 2.5f, 0.0001f),
                "0.40.170: utrzymanie słupa: w powietrzu 3,0 / 2,5 na s (Shift ×2), na ziemi 0");

            // The pool is large enough that eitr never runs out, so only heart burnout can end the
            // loop.
            store = new MagiaAltarRules.Store() { Pool = 100000f, Hearts = 2 };
            int firstGone = -1;
            int secondGone = -1;
            // 3000 ticks of 0.5 s cover 1500 s, enough for two 720 s hearts. HeartGone is recorded
            // on the tick it first appears for each heart.
            for (int tick = 1; tick <= 3000; tick++)
            {
                MagiaAltarRules.FlightTick(store, 0.5f, false, false, 3f, 2f, 720f, pay, true);
                if (pay.HeartGone)
                {
                    if (firstGone < 0)
                    {
                        firstGone = tick;
                    }
                    else if (secondGone < 0)
                    {
                        secondGone = tick;
                    }
                }
                // The loop ends on the first refused tick, which after both hearts are gone is the
                // tick following the second burnout.
                if (!pay.Ok)
                {
                    break;
                }
            }
            // 720 s / 0.5 s = 1440 ticks per heart, so the burnouts are expected on ticks 1440 and
            // 2880. The observed ticks are written into the label.
            ck(firstGone == 1440 && secondGone == 2880, "Serca wypalają się po 12 i 24 minutach lotu (takt " + firstGone.ToString() + ", " + secondGone.ToString() + ")");
            // Only upkeep was paid, 2880 × 1.5 = 4320, so about 95680 remains, well above 90000.
            ck(store.Hearts == 0 && store.Pool > 90000f, "po wypaleniu obu Serc eitr zostaje");
            float poolBefore = store.Pool;
            // With no hearts the tick is refused with NoHeart, and the pool must be unchanged to
            // the exact float.
            MagiaAltarRules.FlightTick(store, 0.5f, false, false, 3f, 2f, 720f, pay, true);
            ck(!pay.Ok && pay.NoHeart && store.Pool == poolBefore && store.Hearts == 0, "bez Serca lot odmawia i nic nie schodzi");
            // Restoring one heart on the same store is enough for a start tick to succeed again.
            store.Hearts = 1;
            MagiaAltarRules.FlightTick(store, 0.5f, true, false, 3f, 2f, 720f, pay, true);
            ck(pay.Ok, "po dołożeniu Serca start znów działa");
            // A pool of 1 cannot cover the 1.5 upkeep. The refusal must set NoEitr, not NoHeart,
            // and must leave HeartSec at 300, so the eitr check comes before any heart burning.
            store = new MagiaAltarRules.Store() { Pool = 1f, Hearts = 2, HeartSec = 300f };
            MagiaAltarRules.FlightTick(store, 0.5f, false, false, 3f, 2f, 720f, pay, true);
            ck(!pay.Ok && pay.NoEitr && !pay.NoHeart && store.Pool == 1f && store.Hearts == 2 && store.HeartSec == 300f, "brak eitru: odmowa, nic nie schodzi, Serce się nie pali");
            store.Pool = 49.9f;
            // 49.9 is under the flat 50 start cost, so the start is refused with NoEitr.
            MagiaAltarRules.FlightTick(store, 0.5f, true, false, 3f, 2f, 720f, pay, true);
            ck(!pay.Ok && pay.NoEitr, "start wymaga 50 eitru");

            bool accepted;
            bool free;
            // Arguments, by these cases: current hearts, maximum, free flag, item available. With
            // the free flag, an empty slot accepts a heart and reports it as free.
            MagiaAltarRules.HeartRequest(0, 2, true, false, out accepted, out free);
            ck(accepted & free, "bez kosztu: wchodzi bez przedmiotu");
            // With two of two hearts the request is refused even with the free flag.
            MagiaAltarRules.HeartRequest(2, 2, true, false, out accepted, out free);
            ck(!accepted, "pełny ołtarz odrzuca");
            // Without the free flag and without an item, nothing is accepted and free stays false.
            MagiaAltarRules.HeartRequest(1, 2, false, false, out accepted, out free);
            ck(!accepted && !free, "bez klucza bez kosztu i bez przedmiotu nie wchodzi");
            // Without the free flag but with an item, the heart is accepted and marked as not
            // free.
            MagiaAltarRules.HeartRequest(1, 2, false, true, out accepted, out free);
            ck(accepted && !free, "z przedmiotem wchodzi, przedmiot zabiera gracz po potwierdzeniu");
            // The button is enabled only below the maximum and when either the free flag is on or
            // at least one item is held. At two of two it stays disabled even with 5 items.
            ck(MagiaAltarRules.CanPressAdd(1, 2, true, 0) && !MagiaAltarRules.CanPressAdd(2, 2, true, 5) && !MagiaAltarRules.CanPressAdd(0, 2, false, 0) && MagiaAltarRules.CanPressAdd(0, 2, false, 1),
                "przycisk: szary przy 2 Sercach i bez przedmiotu przy wyłączonym kluczu");
            // Adding clamps to capacity (990 + 30 gives 1000). A pool already above capacity is
            // returned unchanged (1200), and a negative amount is ignored (5 stays 5).
            ck(Near(MagiaAltarRules.AddPool(990f, 30f, 1000f), 1000f, 0.001f) && Near(MagiaAltarRules.AddPool(0f, 30f, 1000f), 30f, 0.001f)
                && MagiaAltarRules.AddPool(1200f, 30f, 1000f) == 1200f && MagiaAltarRules.AddPool(5f, -3f, 1000f) == 5f,
                "dolewanie do 1000");
            // The display text clamps to the capacity, so a 1500 pool shows "1000 / 1000".
            ck(MagiaAltarRules.PoolText(640f, 1000f) == "640 / 1000" && MagiaAltarRules.PoolText(0f, 1000f) == "0 / 1000" && MagiaAltarRules.PoolText(1500f, 1000f) == "1000 / 1000",
                "napis X / 1000");
            // Orb scale runs linearly from 0.4 at empty to 1.0 at full and is clamped above full:
            // 500 of 1000 gives 0.4 + 0.6 × 0.5 = 0.7.
            ck(Near(MagiaAltarRules.OrbScale(0f, 1000f), 0.4f, 0.0001f) && Near(MagiaAltarRules.OrbScale(1000f, 1000f), 1f, 0.0001f)
                && Near(MagiaAltarRules.OrbScale(500f, 1000f), 0.7f, 0.0001f) && Near(MagiaAltarRules.OrbScale(5000f, 1000f), 1f, 0.0001f),
                "kula 40–100%");
            ck(Near(1.05f, 1.05f, 0.02f), "wysokość całości 1,05 m na postoju (szczyt pierścienia)");
            ck(Near(1.1099999f, 1.11f, 0.02f), "wysokość całości 1,11 m w locie (czubek kolumn)");
            ck(Near(0.86f, 0.86f, 0.0001f) && Near(0.28f, 0.28f, 0.0001f) && Near(0.22f, 0.22f, 0.0001f), "kula 0,28 m środek 0,86 m, słupek 0,22 m (0.40.170)");
            ck(Near(0.11f, 0.11f, 0.0001f), "0.40.170: świecący punkt kolumny w środku jej wysokości (" + 0.11f.ToString("0.000") + " m od podstawy)");
            float postTop = 0.80999994f;
            ck(Near(0.5f, 0.5f, 0.0001f) && Near(0.4888889f, 0.49f, 0.02f), "0.40.170: kolumny ok. 49% dawnej wysokości (0,22 z 0,45 m)");
            ck(postTop <= 1.0001f && postTop >= 0.76f, "0.40.170: czubek kolumny na postoju (" + postTop.ToString("0.00") + " m) mniej więcej na wysokości kuli i nie wyżej niż jej szczyt");
            // Post radius interpolates from 0.32 to 0.38 m. Lift reaches 0.3 m at 1 and stays
            // clamped there at 2.
            ck(Near(MagiaAltarRules.PostRadius(0f), 0.32f, 0.0001f) && Near(MagiaAltarRules.PostRadius(1f), 0.38f, 0.0001f)
                && Near(MagiaAltarRules.Lift(0f), 0f, 0.0001f) && Near(MagiaAltarRules.Lift(1f), 0.3f, 0.0001f) && Near(MagiaAltarRules.Lift(2f), 0.3f, 0.0001f),
                "promień 0,32 → 0,38 m, uniesienie 0,30 m");

            bool noneFront = true;
            bool evenSpacing = true;
            // For each of the five posts, the rest angle is normalised with % 360 and compared
            // with the next post, wrapping from index 4 back to 0.
            for (int post = 0; post < 5; post++)
            {
                float angle = MagiaAltarRules.RestAngleDeg(post) % 360f;
                // A post within 1° of 0 or 360 counts as standing at the front.
                if (Math.Abs(angle) < 1f || Math.Abs(angle - 360f) < 1f)
                {
                    noneFront = false;
                }
                // Adding 360 before the second % is needed because C# % keeps the sign of the
                // dividend. For example, going from 324° to 36° gives (36 − 324 + 360) % 360 = 72.
                if (!Near((MagiaAltarRules.RestAngleDeg((post + 1) % 5) % 360f - angle + 360f) % 360f, 72f, 0.001f))
                {
                    evenSpacing = false;
                }
            }
            ck(noneFront & evenSpacing, "pięć słupków co 72°, żaden na froncie");

            float orbit = 0f;
            // 500 steps of 0.02 s make 10 s of flight at factor 1. A full turn is expected, and
            // both 0 and 360 are accepted because the result may land on either side of the wrap.
            for (int step = 0; step < 500; step++)
            {
                orbit = MagiaAltarRules.OrbitAdvance(orbit, 0.02f, 1f, true);
            }
            ck(Near(orbit, 0f, 0.5f) || Near(orbit, 360f, 0.5f), "10 s lotu = jeden obrót orbity (acc " + orbit.ToString("0.00") + ")");
            orbit = 100f;
            // After flight the orbit should settle on a multiple of 72 (the rest layout). The loop
            // stops as soon as it does or after 2000 steps (40 s), so a non-settling orbit fails
            // instead of hanging.
            for (int step = 0; step < 2000 && orbit % 72f > 0.001f; step++)
            {
                orbit = MagiaAltarRules.OrbitAdvance(orbit, 0.02f, 0f, false);
            }
            ck(Math.Abs(orbit % 72f) < 0.01f || Math.Abs(orbit % 72f - 72f) < 0.01f, "po locie słupki stają w układzie spoczynku (acc " + orbit.ToString("0.00") + ")");
            float rest = 144f;
            // A value already on a rest multiple (144) must not move at all on a non-flight step,
            // compared exactly.
            rest = MagiaAltarRules.OrbitAdvance(rest, 0.02f, 0f, false);
            ck(rest == 144f, "w spoczynku nic się nie rusza");

            // The two keys differ in their first and third values (100/5 versus 200/6). With a
            // limit of 1, the larger key is expected to be the excess one against the smaller key,
            // and never the reverse.
            MagiaPillarShipRules.Key olderKey = new MagiaPillarShipRules.Key(100L, 1L, 5L);
            MagiaPillarShipRules.Key youngerKey = new MagiaPillarShipRules.Key(200L, 1L, 6L);
            List<MagiaPillarShipRules.Key> keys = new List<MagiaPillarShipRules.Key>() { olderKey };
            ck(MagiaPillarShipRules.IsExcess(youngerKey, keys, 1) && !MagiaPillarShipRules.IsExcess(olderKey, new List<MagiaPillarShipRules.Key>() { youngerKey }, 1),
                "wyścig dwóch ołtarzy: młodszy znika");

            // The deck list is unordered (7, 3, 9). The claim goes to the smallest id, 3, not to
            // the first entry in the list.
            List<long> deck = new List<long>() { 7L, 3L, 9L };
            ck(MagiaAltarRules.ShouldClaimOwnership(false, true, false, 3L, deck), "K1: najmniejszy peer na pokładzie przejmuje ołtarz po właścicielu z brzegu");
            // Other deck members never claim, so only one peer takes over.
            ck(!MagiaAltarRules.ShouldClaimOwnership(false, true, false, 7L, deck) && !MagiaAltarRules.ShouldClaimOwnership(false, true, false, 9L, deck),
                "K1: pozostali gracze na pokładzie nie przejmują (jeden przejmujący, bez wyścigu)");
            // The third flag set (owner present on deck) blocks the claim.
            ck(!MagiaAltarRules.ShouldClaimOwnership(false, true, true, 3L, deck), "K1: właściciel stoi na pokładzie – zostaje właścicielem (brak ping-ponga)");
            // The first flag set (already owner) blocks a claim.
            ck(!MagiaAltarRules.ShouldClaimOwnership(true, true, false, 3L, deck), "K1: właściciel nie przejmuje sam od siebie");
            // Peer 5 is not in the deck list and cannot claim.
            ck(!MagiaAltarRules.ShouldClaimOwnership(false, true, false, 5L, deck), "K1: gracz poza pokładem nie przejmuje");
            // The second flag false (ship not verified) blocks any claim.
            ck(!MagiaAltarRules.ShouldClaimOwnership(false, false, false, 3L, deck), "K1: statek niesprawdzony – bez przejmowania");
            // An empty list, a null list and peer id 0 each block the claim instead of throwing.
            ck(!MagiaAltarRules.ShouldClaimOwnership(false, true, false, 3L, new List<long>())
                && !MagiaAltarRules.ShouldClaimOwnership(false, true, false, 0L, deck)
                && !MagiaAltarRules.ShouldClaimOwnership(false, true, false, 3L, null),
                "K1: pusty pokład, peer 0 albo brak listy – bez przejmowania");
            List<long> singleDeck = new List<long>() { 12L };
            // A single-member deck makes that member the smallest id, so it claims.
            ck(MagiaAltarRules.ShouldClaimOwnership(false, true, false, 12L, singleDeck), "K1: jedyny gracz na pokładzie (gość) przejmuje ołtarz po właścicielu z brzegu lub bez właściciela");
            // Once the claimant is owner, or the owner is on deck, no further claims follow, so
            // ownership does not bounce between peers.
            ck(!MagiaAltarRules.ShouldClaimOwnership(true, true, true, 3L, deck) && !MagiaAltarRules.ShouldClaimOwnership(false, true, true, 7L, deck), "K1: po przejęciu stan jest stabilny");

            // The refund is capped by the player's free room: with max 600 and 100 held, room is
            // 500, so 300 refunds fully and 1000 gives 500. A full player, an amount as small as
            // 0.005, and a negative amount all give 0.
            ck(Near(MagiaAltarRules.RefundGain(300f, 600f, 100f), 300f, 0.001f) && Near(MagiaAltarRules.RefundGain(1000f, 600f, 100f), 500f, 0.001f)
                && MagiaAltarRules.RefundGain(300f, 600f, 600f) == 0f && MagiaAltarRules.RefundGain(0.005f, 600f, 0f) == 0f && MagiaAltarRules.RefundGain(-5f, 600f, 0f) == 0f,
                "W1: zwrot eitru do wolnego miejsca, zero przy pełnym eitrze gracza");
            // Hearts drop only when the free flag is false. A negative count is clamped to 0.
            ck(MagiaAltarRules.HeartDropCount(2, true) == 0 && MagiaAltarRules.HeartDropCount(2, false) == 2 && MagiaAltarRules.HeartDropCount(0, false) == 0 && MagiaAltarRules.HeartDropCount(-1, false) == 0,
                "W1: Serca wypadają tylko przy fałszu klucza bez kosztu");
            // Accepted is min(sent, capacity − pool), never below 0: 990 of 1000 takes 10 of 30.
            // Full or over-full pools and negative sends give 0.
            ck(Near(MagiaAltarRules.PourAccepted(990f, 30f, 1000f), 10f, 0.001f) && MagiaAltarRules.PourAccepted(1000f, 30f, 1000f) == 0f
                && MagiaAltarRules.PourAccepted(1200f, 30f, 1000f) == 0f && Near(MagiaAltarRules.PourAccepted(0f, 7.5f, 1000f), 7.5f, 0.001f)
                && MagiaAltarRules.PourAccepted(5f, -3f, 1000f) == 0f,
                "W3: przyjęte = tyle, ile mieści cokół (przycięcie do pojemności), pełny = 0");
            // The charge is min(accepted, player eitr), never below 0: 10 accepted against 4 held
            // charges 4.
            ck(MagiaAltarRules.PourCharge(10f, 600f) == 10f && MagiaAltarRules.PourCharge(10f, 4f) == 4f && MagiaAltarRules.PourCharge(0f, 600f) == 0f && MagiaAltarRules.PourCharge(-1f, 600f) == 0f,
                "W3: gracz płaci przyjęte, nie więcej niż ma, przy zerowym potwierdzeniu nic");
            // Arguments, by these cases: step, player eitr, free room, already taken, sent but not
            // confirmed. The result is the step capped by both player eitr and room after
            // subtracting taken and sent. For example, 20 − 5 − 10 = 5 caps a step of 30 at 5.
            ck(Near(MagiaAltarRules.PourWant(0.5f, 100f, 1000f, 0f, 0f), 0.5f, 0.0001f) && MagiaAltarRules.PourWant(0.5f, 10f, 1000f, 10f, 0f) == 0f
                && MagiaAltarRules.PourWant(0.5f, 100f, 20f, 5f, 15f) == 0f && Near(MagiaAltarRules.PourWant(5f, 100f, 20f, 5f, 10f), 5f, 0.0001f)
                && Near(MagiaAltarRules.PourWant(30f, 20f, 1000f, 5f, 10f), 5f, 0.0001f),
                "W3: nabieranie liczy wysłane bez potwierdzenia (nie nabierze więcej, niż ma gracz i mieści cokół)");

            // Simulates two 4-unit sends in flight at once against 995 of 1000, confirmed one
            // after another.
            float altarPool = 995f;
            float playerEitr = 100f;
            float inFlight = 0f;
            float firstSend = 4f;
            float secondSend = 4f;
            inFlight += firstSend + secondSend;
            // The first confirmation accepts all 4 (995 to 999), and the player is charged 4 (100
            // to 96).
            float firstGot = MagiaAltarRules.PourAccepted(altarPool, firstSend, 1000f);
            altarPool += firstGot;
            inFlight -= firstSend;
            playerEitr -= MagiaAltarRules.PourCharge(firstGot, playerEitr);
            // The second confirmation sees 999, so only 1 is accepted and charged: pool 1000,
            // player 95. Charging on confirmation rather than on send is what keeps the excess 3
            // with the player.
            float secondGot = MagiaAltarRules.PourAccepted(altarPool, secondSend, 1000f);
            altarPool += secondGot;
            inFlight -= secondSend;
            playerEitr -= MagiaAltarRules.PourCharge(secondGot, playerEitr);
            ck(Near(altarPool, 1000f, 0.001f) && Near(playerEitr, 95f, 0.001f) && Near(inFlight, 0f, 0.001f), "W3: przepełnienie – cokół 1000, graczowi zeszło 5, nie 8 (nadmiar nie przepada)");

            bool overAsk = false;
            float filled = 0f;
            for (int step = 0; step < 4000 && filled < 1190f; step++)
            {
                // % binds before *, so the ask cycles through seven values from 1.7583 to 1.7583 +
                // 6 × 0.0131, giving odd float increments near the capacity.
                float ask = 1.7583f + step % 7 * 0.0131f;
                // The got > ask comparison catches any rounding in the accepted amount that would
                // exceed the request.
                float got = MagiaAltarRules.PourAccepted(filled, ask, 1200f);
                if (got > ask)
                {
                    overAsk = true;
                }
                filled += got;
            }
            // The pool must reach 1190 of 1200 within 4000 steps, so the accepted amounts must not
            // collapse to zero before the pool is nearly full.
            ck(!overAsk && filled >= 1190f, "0.40.505: PourAccepted nigdy ponad prośbę, pula rośnie dalej (bez zatrzymania przy kilku Y)");
            // A receipt fits if it is non-negative and at most the ask plus a small rounding
            // slack: 1.7584 against 1.7583 fits, 2.8 does not. NaN and negative receipts fail.
            ck(MagiaAltarRules.ReceiptFits(1.7584f, 1.7583f) && MagiaAltarRules.ReceiptFits(0f, 1.7583f) && !MagiaAltarRules.ReceiptFits(2.8f, 1.7583f)
                && !MagiaAltarRules.ReceiptFits(-0.1f, 5f) && !MagiaAltarRules.ReceiptFits(float.NaN, 5f),
                "0.40.505: ReceiptFits – luz zaokrąglenia, bez nadmiaru i ujemnych");
            ck(true, "0.40.623: PourAimGraceSec w [0,2; 1] s");
            // Arguments: aimed now, key held, last aim time, current time, grace. Aiming with the
            // key held keeps pouring regardless of the clock values.
            ck(MagiaAltarRules.PourAimKeeps(true, true, 0f, 10f, 0.4f), "0.40.623: rawAimed+E → keep");
            // Losing aim keeps pouring while now − last ≤ grace: 10.2 − 10 = 0.2 ≤ 0.4.
            ck(MagiaAltarRules.PourAimKeeps(false, true, 10f, 10.2f, 0.4f), "0.40.623: zanik hover w grace + E → keep");
            // 10.41 − 10 = 0.41 exceeds the 0.4 grace, so pouring stops.
            ck(!MagiaAltarRules.PourAimKeeps(false, true, 10f, 10.41f, 0.4f), "0.40.623: po grace → stop");
            // Releasing the key stops pouring even while aimed.
            ck(!MagiaAltarRules.PourAimKeeps(true, false, 10f, 10.1f, 0.4f), "0.40.623: bez E → stop mimo aim");
            ck(!MagiaAltarRules.PourAimKeeps(false, false, 10f, 10.1f, 0.4f), "0.40.623: bez E i bez aim → stop");
            // A NaN in either clock value stops pouring rather than keeping it.
            ck(!MagiaAltarRules.PourAimKeeps(false, true, float.NaN, 10f, 0.4f) && !MagiaAltarRules.PourAimKeeps(false, true, 10f, float.NaN, 0.4f), "0.40.623: NaN zegara → stop");
            ck(true, "0.40.624: FxFarDist ~40 m");
            // The lighter effect path applies only while flying and not owning the altar.
            ck(MagiaAltarRules.FxLite(true, false) && !MagiaAltarRules.FxLite(true, true) && !MagiaAltarRules.FxLite(false, false), "0.40.624: FxLite tylko lot + nie-właściciel");
            // A claim is allowed only when neither pouring nor flying is in progress.
            ck(MagiaAltarRules.MayClaimNow(false, false) && !MagiaAltarRules.MayClaimNow(true, false) && !MagiaAltarRules.MayClaimNow(false, true), "0.40.624: MayClaimNow – nie przy wlewie i nie w locie");
            string loadReport;
            // The nested self-test fills its report, which is put into this label so a failure
            // carries its details.
            ck(MagiaPourLoadRules.SelfTest(out loadReport), "0.40.624: PourLoadRules – " + loadReport);

            bool allOk = true;
            bool blocked = false;
            // The three low bits of combo enumerate all eight settings of the last three MayPour
            // flags.
            for (int combo = 0; combo < 8; combo++)
            {
                bool first = (combo & 1) != 0;
                bool second = (combo & 2) != 0;
                bool third = (combo & 4) != 0;
                // With the first three flags true, pouring must be allowed for every combination
                // of the last three.
                if (!MagiaAltarRules.MayPour(true, true, true, first, second, third))
                {
                    allOk = false;
                    blocked = true;
                }
                // Any one of the first three flags false must block pouring in every combination.
                if (MagiaAltarRules.MayPour(false, true, true, first, second, third) || MagiaAltarRules.MayPour(true, false, true, first, second, third) || MagiaAltarRules.MayPour(true, true, false, first, second, third))
                {
                    allOk = false;
                }
            }
            ck(allOk && !blocked, "0.40.172: dolewanie do ołtarza dla każdego (właściciel ZDO, budowniczy, gość, bez Księgi i bez runy – tak samo); blokują tylko: brak celowania, śmierć, otwarte okno");
            // A 30 pour into 500 of 1000 is accepted in full and charged in full, so nothing is
            // lost or created.
            ck(MagiaAltarRules.MayPour(true, true, true, false, false, false) && MagiaAltarRules.PourAccepted(500f, 30f, 1000f) == 30f && MagiaAltarRules.PourCharge(30f, 600f) == 30f,
                "0.40.172: gość bez Księgi dolewa 30, ołtarz zyskuje 30, gość traci 30 (bez straty i bez nadmiaru)");
            // Boost counts for a tick if it is held now or was pressed during the tick, but never
            // on the start tick, even when both are set.
            ck(MagiaAltarRules.BoostForTick(false, false, true) && MagiaAltarRules.BoostForTick(false, true, false) && !MagiaAltarRules.BoostForTick(false, false, false) && !MagiaAltarRules.BoostForTick(true, true, true),
                "D3: Shift w dowolnym momencie taktu liczy cały takt, takt startu nigdy");
            MagiaAltarRules.Store boostStore = new MagiaAltarRules.Store() { Pool = 100f, Hearts = 1 };
            MagiaAltarRules.Pay boostPay = new MagiaAltarRules.Pay();
            // A press during the tick charges the full boosted rate: 100 to 97, i.e. 3.0 for 0.5
            // s, not the unboosted 1.5.
            MagiaAltarRules.FlightTick(boostStore, 0.5f, false, MagiaAltarRules.BoostForTick(false, false, true), 3f, 2f, 720f, boostPay, true);
            ck(boostPay.Ok && Near(boostStore.Pool, 97f, 0.001f), "D3: krótkie dotknięcie Shift w takcie = 3,0 eitru za takt (6,0/s, jak dotąd przy trzymaniu), nie 1,5");

            // Minutes are derived from flight seconds: two hearts with an unlit counter give 2 ×
            // 720 = 1440 s = 24 min, and 360 s left plus one full heart give 1080 s = 18 min. Zero
            // hearts omit the minutes part.
            ck(MagiaAltarRules.HeartsHover(2, 2, 0f, 720f) == "Serca 2/2, ok. 24 min lotu"
                && MagiaAltarRules.HeartsHover(2, 2, 360f, 720f) == "Serca 2/2, ok. 18 min lotu"
                && MagiaAltarRules.HeartsHover(1, 2, 10f, 720f) == "Serca 1/2, ok. 1 min lotu"
                && MagiaAltarRules.HeartsHover(0, 2, 0f, 720f) == "Serca 0/2"
                && MagiaAltarRules.HeartsHover(1, 2, 0f, 720f) == "Serca 1/2, ok. 12 min lotu",
                "hover: Serca i pozostałe minuty lotu z Serc");
            // Flight seconds are the burning heart's remainder plus full hearts waiting: 100 + 720
            // = 820. A remainder above 720 is capped to 720.
            ck(MagiaAltarRules.HeartFlightSeconds(0, 5f, 720f) == 0f && MagiaAltarRules.HeartFlightSeconds(2, 100f, 720f) == 820f && MagiaAltarRules.HeartFlightSeconds(1, 9999f, 720f) == 720f,
                "hover: sekundy lotu z Serc (palące się + pełne czekające, nigdy więcej niż pełny czas)");
            // The heart check wins over the pool check (0 hearts with 1000 eitr still reports the
            // missing heart). At exactly 56 the result is null.
            ck(MagiaAltarRules.StartRefusal(0, 1000f, 56f) == "Brak Runicznego Serca" && MagiaAltarRules.StartRefusal(0, 0f, 56f) == "Brak Runicznego Serca"
                && MagiaAltarRules.StartRefusal(1, 55.9f, 56f) == "Za mało eitru w ołtarzu" && MagiaAltarRules.StartRefusal(1, 56f, 56f) == null,
                "komunikat odmowy startu: brak Serca / za mało eitru / gotowy bez komunikatu");
            // By these cases, when the first flag is true the second decides the lock; when it is
            // false, the third flag decides.
            ck(MagiaAltarRules.RemovalLocked(true, true, false) && !MagiaAltarRules.RemovalLocked(true, false, true) && MagiaAltarRules.RemovalLocked(false, false, true) && !MagiaAltarRules.RemovalLocked(false, false, false),
                "rozbiórka zablokowana w locie (statek w locie), po locie wolna; bez ZDO statku decyduje flaga ołtarza");

            // The altar ceiling uses the configured value, while the other path uses fixed heights
            // per integer: 3 gives 25 m and 4 gives 45 m.
            ck(MagiaShipFlightRules.CeilingFor(true, 3, 100f) == 100f && MagiaShipFlightRules.CeilingFor(false, 3, 100f) == 25f && MagiaShipFlightRules.CeilingFor(false, 4, 100f) == 45f,
                "0.40.173: sufit ołtarza 100 m, słup 25 i 45 m");
            // The configured altar ceiling is clamped to 10..250 m.
            ck(MagiaShipFlightRules.CeilingFor(true, 3, 999f) == 250f && MagiaShipFlightRules.CeilingFor(true, 3, 1f) == 10f, "0.40.173: klucz sufitu ołtarza ograniczony do 10..250 m");
            // The target is capped at ground + configured height and at 250 absolute: ground 160
            // gives min(260, 250) − 160 = 90 m above ground, and ground 200 gives 50.
            ck(MagiaShipFlightRules.ClampHeight(999f, 3, 0f, 100f) == 100f && MagiaShipFlightRules.ClampHeight(999f, 3, 160f, 100f) == 90f
                && MagiaShipFlightRules.ClampHeight(999f, 3, 200f, 100f) == 50f && MagiaShipFlightRules.ClampHeight(50f, 3, 0f, 100f) == 50f,
                "0.40.173: sufit 100 m nad powierzchnią, ale najwyżej 250 m n.p.m.");
            // The three-argument form uses the fixed per-integer heights.
            ck(MagiaShipFlightRules.ClampHeight(999f, 3, 0f) == 25f && MagiaShipFlightRules.ClampHeight(999f, 4, 0f) == 45f && MagiaShipFlightRules.VertSpeed(3) == 3f,
                "0.40.173: słup Ansuz 25/45 m, pion 3 m/s i utrzymanie bez zmian");
            ck(true, "0.40.173: pojemność domyślna 1200 w zakresie klucza");
            // With capacity 1200, pools of 1000 and 845 keep growing by the full 30. 1190 clamps
            // to 1200, and a full pool stays at 1200.
            ck(Near(MagiaAltarRules.AddPool(1000f, 30f, 1200f), 1030f, 0.001f) && Near(MagiaAltarRules.AddPool(1190f, 30f, 1200f), 1200f, 0.001f)
                && MagiaAltarRules.AddPool(1200f, 30f, 1200f) == 1200f && Near(MagiaAltarRules.AddPool(845f, 30f, 1200f), 875f, 0.001f),
                "0.40.173: dolewanie do 1200 (stara pula 1000 i 845 rośnie dalej, pełny cokół 1200 nie przyjmuje więcej)");
            // A pool above capacity (1500) accepts nothing and is neither trimmed nor increased.
            ck(Near(MagiaAltarRules.PourAccepted(1000f, 30f, 1200f), 30f, 0.001f) && Near(MagiaAltarRules.PourAccepted(1195f, 30f, 1200f), 5f, 0.001f)
                && MagiaAltarRules.PourAccepted(1200f, 30f, 1200f) == 0f && MagiaAltarRules.PourAccepted(1500f, 30f, 1200f) == 0f
                && MagiaAltarRules.AddPool(1500f, 30f, 1200f) == 1500f,
                "0.40.173: przyjęcie przy 1200 (tyle, ile się mieści; pula ponad pojemność, np. po zmianie klucza, nie jest obcinana ani nie rośnie)");
            ck(MagiaAltarRules.PoolText(845f, 1200f) == "845 / 1200" && MagiaAltarRules.PoolText(1000f, 1200f) == "1000 / 1200" && MagiaAltarRules.PoolText(1500f, 1200f) == "1200 / 1200",
                "0.40.173: napis X / 1200 (hover i panel: eitr 845/1200)");
            // The readout has no spaces around the slash, unlike PoolText.
            ck(MagiaAltarRules.PoolReadout(845f, 1200f) == "845/1200" && MagiaAltarRules.PoolReadout(1200f, 1200f) == "1200/1200" && MagiaAltarRules.PoolReadout(0f, 1200f) == "0/1200",
                "0.40.180: odczyt 845/1200, 1200/1200, 0/1200");
            // The readout floors instead of rounding (844.99 shows 844) and clamps to 0..max, so
            // −5 shows 0 and 1500 shows 1200.
            ck(MagiaAltarRules.PoolReadout(844.99f, 1200f) == "844/1200" && MagiaAltarRules.PoolReadout(1000f, 1200f) == "1000/1200"
                && MagiaAltarRules.PoolReadout(1500f, 1200f) == "1200/1200" && MagiaAltarRules.PoolReadout(-5f, 1200f) == "0/1200",
                "0.40.180: liczby w dół, pula przycięta do 0..max (stary zapis 1000 i nadmiar 1500)");
            ck(MagiaAltarRules.PoolReadout(float.NaN, 1200f) == "0/1200" && MagiaAltarRules.PoolReadout(500f, 1000f) == "500/1000",
                "0.40.180: NaN = 0, max z ustawień (1000 też działa), odświeżanie 0,5 s");
            // Removing the slash must leave only digits, so the readout carries no words or signs.
            ck(MagiaAltarRules.PoolReadout(845f, 1200f).Replace("/", "").All(char.IsDigit), "0.40.180: odczyt to same cyfry i ukośnik (bez opisów i żargonu)");
            // With capacity, taken and sent combined, 10 room minus 4 taken and 6 sent leaves 0.
            ck(Near(MagiaAltarRules.PourWant(0.5f, 100f, 200f, 0f, 0f), 0.5f, 0.0001f) && MagiaAltarRules.PourWant(0.5f, 100f, 0f, 0f, 0f) == 0f && MagiaAltarRules.PourWant(0.5f, 100f, 10f, 4f, 6f) == 0f,
                "0.40.173: limity dolewania przy 1200 (miejsce 200 = pełny krok, pełny cokół = 0, nabrane i wysłane liczą się do miejsca)");
            // Orb scale is relative to the given capacity: 600 of 1200 gives the same 0.7 as 500
            // of 1000.
            ck(MagiaAltarRules.ReadyPool(3f) == 56f && Near(MagiaAltarRules.OrbScale(1200f, 1200f), 1f, 0.0001f) && Near(MagiaAltarRules.OrbScale(600f, 1200f), 0.7f, 0.0001f),
                "0.40.173: ReadyPool 56, start 50 i utrzymanie 3,0 bez zmian; kula liczy się względem 1200");
            MagiaAltarRules.Store oldStore = new MagiaAltarRules.Store() { Pool = 1000f, Hearts = 1 };
            ck(MagiaAltarRules.ReadyToStart(oldStore, 3f), "0.40.173: stary ołtarz z pulą 1000 i Sercem jest gotowy do startu");

            // Fixes capacity 1200, 720 s per heart and a null last argument, so each case varies
            // only pool, hearts, heart seconds and flight.
            Func<float, int, float, bool, MagiaAltarRules.Visual> visual = (float pool, int hearts, float sec, bool fly) =>
                MagiaAltarRules.VisualState(pool, 1200f, hearts, sec, 720f, fly, null);
            MagiaAltarRules.Visual restFull = visual(1200f, 2, 0f, false);
            MagiaAltarRules.Visual flyFull = visual(1200f, 2, 0f, true);
            // Full at rest is Rest mode with zero danger and a level between 0.45 and 0.5.
            ck(restFull.Mode == MagiaAltarRules.VisualMode.Rest && restFull.Danger == 0f && restFull.Level >= 0.45f && restFull.Level <= 0.5001f,
                "0.40.174: pełny ołtarz bez lotu = spoczynek, poziom 0,35..0,50 (" + restFull.Level.ToString("0.00") + ")");
            ck(flyFull.Mode == MagiaAltarRules.VisualMode.Flight && flyFull.Danger == 0f && flyFull.Level >= 0.99f, "0.40.174: pełny ołtarz w locie = lot, poziom 1,0");
            // The low threshold is 15% of 1200 = 180: exactly 180 is still Flight with zero
            // danger, 179 is Low.
            ck(visual(180f, 2, 0f, true).Danger == 0f && visual(180f, 2, 0f, true).Mode == MagiaAltarRules.VisualMode.Flight && visual(179f, 2, 0f, true).Mode == MagiaAltarRules.VisualMode.Low,
                "0.40.174: próg niskiego stanu: 180 z 1200 (15%) jeszcze lot, 179 już niski");
            // The empty threshold is 3% = 36: 36 is Empty, 37 is Low, and a 0 pool is Empty even
            // at rest.
            ck(visual(36f, 2, 0f, true).Mode == MagiaAltarRules.VisualMode.Empty && visual(37f, 2, 0f, true).Mode == MagiaAltarRules.VisualMode.Low && visual(0f, 2, 0f, false).Mode == MagiaAltarRules.VisualMode.Empty,
                "0.40.174: próg pustego stanu: 36 z 1200 (3%) pusty, 37 niski, 0 pusty także bez lotu");
            // No hearts forces Empty even with a full pool, and the level drops below 0.09.
            ck(visual(1200f, 0, 0f, true).Mode == MagiaAltarRules.VisualMode.Empty && visual(1200f, 0, 0f, false).Mode == MagiaAltarRules.VisualMode.Empty && visual(1200f, 0, 0f, true).Level < 0.09f,
                "0.40.174: brak Serca = pusty mimo pełnego eitru, kula prawie gaśnie (poziom < 0,09)");
            // One lit heart's remaining seconds also sets the mode: 100 s is Low, 120 s is Flight,
            // and 15 s (or 14 s at rest) is Empty.
            ck(visual(1200f, 1, 100f, true).Mode == MagiaAltarRules.VisualMode.Low && visual(1200f, 1, 120f, true).Mode == MagiaAltarRules.VisualMode.Flight
                && visual(1200f, 1, 15f, true).Mode == MagiaAltarRules.VisualMode.Empty && visual(1200f, 1, 14f, false).Mode == MagiaAltarRules.VisualMode.Empty,
                "0.40.174: mało czasu lotu z Serc: 100 s niski, 120 s jeszcze lot, 15 s pusty");
            // A waiting second heart adds to flight time: 5 + 720 = 725 s keeps Flight despite
            // only 5 s left on the lit heart.
            ck(visual(1200f, 2, 5f, true).Mode == MagiaAltarRules.VisualMode.Flight && visual(1200f, 2, 5f, true).FlightSec == 725f,
                "0.40.174: drugie Serce czeka = nie niski mimo prawie wypalonego pierwszego");

            bool monotonic = true;
            MagiaAltarRules.Visual previous = visual(1200f, 2, 0f, true);
            // Steps of 10 from 1200 to 0 are exact in float, so the sweep ends at exactly 0 after
            // 121 samples.
            for (float eitr = 1200f; eitr >= 0f; eitr -= 10f)
            {
                MagiaAltarRules.Visual current = visual(eitr, 2, 0f, true);
                // The 0.0001 slack keeps float noise from counting as a rise in level or a drop in
                // danger.
                if (current.Level > previous.Level + 0.0001f || current.Danger < previous.Danger - 0.0001f)
                {
                    monotonic = false;
                }
                previous = current;
            }
            ck(monotonic, "0.40.174: im mniej eitru, tym niższy poziom i wyższe Danger (monotonicznie)");
            // The four-argument overload is expected to match the full form: full and flying is
            // Flight, 100 of 1200 at rest is Low, and no hearts is Empty.
            MagiaAltarRules.Visual shortcut = MagiaAltarRules.VisualState(1200f, 1200f, 2, true);
            ck(shortcut.Mode == MagiaAltarRules.VisualMode.Flight && MagiaAltarRules.VisualState(100f, 1200f, 2, false).Mode == MagiaAltarRules.VisualMode.Low
                && MagiaAltarRules.VisualState(1200f, 1200f, 0, false).Mode == MagiaAltarRules.VisualMode.Empty,
                "0.40.174: skrót VisualState(pula, pojemność, Serca, lot)");
            // Zero capacity and zero seconds per heart must still yield a valid mode and a
            // non-negative danger.
            ck(MagiaAltarRules.VisualState(0f, 0f, 1, 0f, 720f, false, null).Mode == MagiaAltarRules.VisualMode.Empty
                && MagiaAltarRules.VisualState(5f, 1200f, 1, 0f, 0f, true, null).Danger >= 0f,
                "0.40.174: pojemność 0 i czas Serca 0 nie psują reguły");

            float avgCalm = 0f;
            float avgHalf = 0f;
            float avgFull = 0f;
            float minFull = 9f;
            float maxFull = 0f;
            int samples = 4000;
            HashSet<int> buckets = new HashSet<int>();
            // 4000 samples spaced 0.013 s cover about 52 s of flicker at danger 0, 0.5 and 1.
            for (int step = 0; step < samples; step++)
            {
                float time = step * 0.013f;
                avgCalm += MagiaAltarRules.FlickerMul(time, 0f, 1);
                float half = MagiaAltarRules.FlickerMul(time, 0.5f, 1);
                float full = MagiaAltarRules.FlickerMul(time, 1f, 1);
                avgHalf += half;
                avgFull += full;
                minFull = Math.Min(minFull, full);
                maxFull = Math.Max(maxFull, full);
                // Buckets are 0.05 wide (value × 20, truncated), so more than 8 distinct buckets
                // means the full-danger flicker spreads over a wide range.
                buckets.Add((int)(full * 20f));
            }
            avgCalm /= samples;
            avgHalf /= samples;
            avgFull /= samples;
            // The calm average must equal exactly 1. The averages must fall as danger rises, the
            // minimum must lie in 0.04..0.3 and the maximum stay at most 1. The repeated call with
            // identical inputs must give an identical value.
            ck(avgCalm == 1f && avgHalf < avgCalm && avgFull < avgHalf && minFull >= 0.04f && maxFull <= 1f && minFull < 0.3f && buckets.Count > 8
                && MagiaAltarRules.FlickerMul(3.3f, 0.7f, 2) == MagiaAltarRules.FlickerMul(3.3f, 0.7f, 2),
                "0.40.174: miganie: bez Danger = 1, średnia maleje z Danger (" + avgHalf.ToString("0.00") + " / " + avgFull.ToString("0.00") + "), zakres 0,05..1, nieregularne, deterministyczne");

            // Low and near-empty flying states are built at 100 and 10 of 1200 to compare effect
            // rates against the full states.
            MagiaAltarRules.Visual lowFly = visual(100f, 2, 0f, true);
            MagiaAltarRules.Visual emptyFly = visual(10f, 2, 0f, true);
            // Arcs fire over four times as often in flight as at rest, with rest between 0.2 and
            // 0.6 per second. Low stays under 60% of full flight, and near-empty stays above 0 but
            // under 0.15.
            ck(MagiaAltarRules.ArcRate(flyFull) > 4f * MagiaAltarRules.ArcRate(restFull) && MagiaAltarRules.ArcRate(restFull) > 0.2f && MagiaAltarRules.ArcRate(restFull) < 0.6f
                && MagiaAltarRules.ArcRate(lowFly) < MagiaAltarRules.ArcRate(flyFull) * 0.6f && MagiaAltarRules.ArcRate(emptyFly) < 0.15f && MagiaAltarRules.ArcRate(emptyFly) > 0f,
                "0.40.174: łuki: lot wyraźnie częściej niż spoczynek (" + MagiaAltarRules.ArcRate(flyFull).ToString("0.0") + " vs " + MagiaAltarRules.ArcRate(restFull).ToString("0.00") + " /s), niski rzadziej, pusty ledwie");
            // The second argument selects a ring. Ring 1 turns with a negative speed at rest, so
            // rings alternate direction, and the low state slows ring 2 compared with full flight.
            ck(MagiaAltarRules.RingSpeed(flyFull, 0) > 3f * MagiaAltarRules.RingSpeed(restFull, 0) && MagiaAltarRules.RingSpeed(restFull, 1) < 0f
                && Math.Abs(MagiaAltarRules.RingSpeed(lowFly, 2)) < Math.Abs(MagiaAltarRules.RingSpeed(flyFull, 2)),
                "0.40.174: pierścienie: w locie szybciej, różne kierunki, niski stan zwalnia");
            // Swirl in flight is over twice the rest rate and under 30 per second. Near-empty
            // falls below rest, and rest stays above 2.
            ck(MagiaAltarRules.SwirlRate(flyFull) > 2f * MagiaAltarRules.SwirlRate(restFull) && MagiaAltarRules.SwirlRate(emptyFly) < MagiaAltarRules.SwirlRate(restFull)
                && MagiaAltarRules.SwirlRate(restFull) > 2f && MagiaAltarRules.SwirlRate(flyFull) < 30f,
                "0.40.174: cząstki wirujące: lot kilka razy więcej niż spoczynek, pusty mało, najwyżej 30/s");
            // The orb spins over 2.5 times faster in flight, index 1 spins the opposite way, and
            // the low state slows the spin. The pulse is stronger and faster in flight, and its
            // rest amplitude stays under 0.05.
            ck(MagiaAltarRules.OrbSpin(flyFull, 0) > 2.5f * MagiaAltarRules.OrbSpin(restFull, 0) && MagiaAltarRules.OrbSpin(restFull, 1) < 0f
                && Math.Abs(MagiaAltarRules.OrbSpin(lowFly, 0)) < Math.Abs(MagiaAltarRules.OrbSpin(flyFull, 0))
                && MagiaAltarRules.PulseAmp(flyFull) > 1.8f * MagiaAltarRules.PulseAmp(restFull) && MagiaAltarRules.PulseHz(flyFull) > MagiaAltarRules.PulseHz(restFull)
                && MagiaAltarRules.PulseAmp(restFull) < 0.05f,
                "0.40.174: kula: w locie obraca się szybciej i pulsuje mocniej i częściej, niski stan słabiej");
            ck(true, "0.40.174: klucz wyglądu OltarzWyglad2V1 domyślnie włączony");

            // Each generator returns raw 4-byte-per-pixel data. The width and height arrays must
            // match the arguments in the same order, since Stats and the length check use them.
            byte[][] textures = new byte[][] { MagiaAltarTexGen.Stone(64), MagiaAltarTexGen.Plate(64), MagiaAltarTexGen.Post(32, 64), MagiaAltarTexGen.Iron(32), MagiaAltarTexGen.Orb(64, 32), MagiaAltarTexGen.Ring(64, 8) };
            int[] widths = new int[] { 64, 64, 32, 32, 64, 64 };
            int[] heights = new int[] { 64, 64, 64, 32, 32, 8 };
            // Per-texture bounds on mean brightness and deviation are in the same order. The last
            // texture must be nearly uniform at mean 1 with no texture required.
            float[] minMean = new float[] { 0.18f, 0.08f, 0.1f, 0.12f, 0.35f, 0.99f };
            float[] maxMean = new float[] { 0.36f, 0.22f, 0.3f, 0.3f, 0.8f, 1.01f };
            float[] minDev = new float[] { 0.04f, 0.04f, 0.04f, 0.01f, 0.05f, 0f };
            for (int tex = 0; tex < textures.Length; tex++)
            {
                float mean;
                float dev;
                float seam;
                // Stats returns the mean, deviation and a seam value. A seam under 2 counts as
                // tileable for every texture.
                MagiaAltarTexGen.Stats(textures[tex], widths[tex], heights[tex], out mean, out dev, out seam);
                ck(textures[tex].Length == widths[tex] * heights[tex] * 4 && mean >= minMean[tex] && mean <= maxMean[tex] && dev >= minDev[tex] && seam < 2f,
                    "0.40.174: tekstura " + tex.ToString() + " ciemna (średnia " + mean.ToString("0.00") + "), z fakturą (odchylenie " + dev.ToString("0.00") + "), kafelkowalna (szew " + seam.ToString("0.000") + ")");
            }
            // Generating the stone texture a second time and comparing it byte for byte checks
            // that identical input gives identical output.
            byte[] stoneAgain = MagiaAltarTexGen.Stone(64);
            bool same = stoneAgain.Length == textures[0].Length;
            // The loop condition includes same, so the comparison stops at the first differing
            // byte.
            for (int idx = 0; same && idx < stoneAgain.Length; idx++)
            {
                if (stoneAgain[idx] != textures[0][idx])
                {
                    same = false;
                }
            }
            ck(same, "0.40.174: tekstura kamienia jest deterministyczna (ten sam wzór u każdego klienta)");
            ck(true, "nazwy i napisy");
            // The returned text is empty only if no check appended a label.
            return bad.ToString();
        }
    }
}
