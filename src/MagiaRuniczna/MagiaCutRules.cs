using System.Collections.Generic;

namespace MagiaRuniczna
{
    // 0.42.156: czyste reguly ciecia Laguz: co ciac, co zbierac automatycznie
    // i ile na klatke – tylko logika, zadnych klas gry.
    internal static class MagiaCutRules
    {
        /// <summary>
        /// Config key names; renaming one makes the saved value fall back to its default.
        /// </summary>
        internal const string Key = "LaguzCiecieWiecejV1"; // 0.42.156 konfig ciecia Laguz

        // 0.42.156: akcje na klatke
        internal const int ActionsPerFrame = 3;
        // 0.42.156: limit kolejki akcji; przy przepelnieniu nowe odpadaja
        internal const int MaxPending = 96;
        // 0.42.156: klasyfikacji na klatke (tansze niz akcje)
        internal const int ClassifyPerFrame = 32;
        // maly badyl: najwyzej tyle maks. zdrowia
        internal const float SmallHpMax = 100f;
        // 0.42.156: DestructibleType badyla: Tree=2; Default=1 maja tez kamienie,
        // wiec Default uznajemy tylko przy mnozniku ciecia > 1.
        internal const int DestructibleTree = 2;
        /// <summary>
        /// See the note above: Default counts only with a chop multiplier above 1.
        /// </summary>
        internal const int DestructibleDefault = 1;
        // 0.42.156: zbieranie dojrzalych naturalnych roslin przy cieciu Laguz
        internal const string KeyHarvest = "LaguzCiecieZbieraneV1";
        // promien zbioru roslin (m)
        internal const float HarvestRadius = 1.5f;
        // zasieg zbioru ponizej i powyzej
        internal const float HarvestDown = 1.2f;
        internal const float HarvestUp = 0.6f;
        internal const int MaxHarvestPerFlight = 40; // limit zbioru na jeden lot
        internal const int HarvestBuffer = 128;
        internal const float OldReachDown = 1.4000001f; // dawny zasieg w dol
        /// <summary>
        /// 1.2 × 2.25 = 2.7.
        /// </summary>
        internal const float NewReachDown = 2.7f; // HarvestDown * 2,25
        // 0.42.156: zbieraj tez dojrzale rosliny posadzone przez gracza
        internal const string KeyPlanted = "LaguzZbierajPosadzoneV1";

        // mnoznik obrazen ciecia wg modyfikatora obrazen (0 = odporny)
        internal static float ChopMul(int modifier) => modifier switch
        {
            1 => 0.5f,
            2 => 1.5f,
            3 => 0f,
            4 => 0f,
            5 => 0.25f,
            6 => 2f,
            7 => 0.75f,
            8 => 1.25f,
            _ => 1f,
        };

        // 0.42.156: co widzi skan przy obiekcie – z tego wynika wszystko co dalej zrobimy
        internal enum Kind { Skip, Harvest, SmallWood, Chop }

        // pickable ma pierwszenstwo przed tree/log/destructible
        internal static Kind Classify(bool hasPickable, bool ripe, bool theft, bool plant,
            bool playerPiece, bool tree, bool log, bool destructible, bool spawner,
            int destType, float maxHealth, int chopModifier)
        {
            // The order matters: player pieces and plants are skipped first, then any pickable is
            // decided by ripeness alone, even if it is also a tree.
            if (playerPiece || plant)
            {
                return Kind.Skip;   // postawione przez gracza i sadzonki nietkniete
            }
            if (hasPickable)
            {
                return ripe && !theft ? Kind.Harvest : Kind.Skip;
            }
            if (tree || log)
            {
                return Kind.Chop;
            }
            if (!destructible)
            {
                return Kind.Skip;
            }
            // spawner zawsze zwyklym cieciem
            if (spawner)
            {
                return Kind.Chop;
            }
            // Falls back to Chop when the object fails the small-wood test.
            return IsSmallWood(destType, maxHealth, chopModifier) ? Kind.SmallWood : Kind.Chop;
        }

        internal static bool IsSmallWood(int destType, float maxHealth, int chopModifier)
        {
            // The range is inclusive at 100 HP; 0 or negative health is never small wood.
            if (maxHealth <= 0f || maxHealth > SmallHpMax)
            {
                return false; // bez zdrowia albo za duzo zdrowia
            }
            if (ChopMul(chopModifier) <= 0f)
            {
                return false; // odporny na ciecie
            }
            if (destType == DestructibleTree)
            {
                return true;
            }
            // With the multipliers above, only modifiers 2, 6 and 8 let a Default object count.
            return destType == DestructibleDefault && ChopMul(chopModifier) > 1f;
        }

        // 0.42.156: obrazenia tak, by badyl padl jednym trafieniem (zdrowie/mnoznik + 0,5);
        // nigdy mniej niz dotychczasowe.
        internal static float SmallWoodDamage(float existing, float maxHealth, int chopModifier)
        {
            float mul = ChopMul(chopModifier);
            if (mul <= 0f || maxHealth <= 0f)
            {
                return existing;
            }
            // For example, 60 HP with a 1.5 multiplier gives 40.5; with 0.5 it gives 120.5. The
            // existing value is never lowered.
            float target = maxHealth / mul + 0.5f;
            return target > existing ? target : existing;
        }

        // zbior i male badyle siegaja po ziemi w promieniu gracza
        internal static bool UsesGroundReach(Kind k)
        {
            return k == Kind.Harvest || k == Kind.SmallWood;
        }

        // 0.42.37: przyczyna zbioru lub odmowy dla rosliny w skanie
        internal enum Why { None, Ripe, NotRipe, Theft, Plant, PlayerPiece, RipePlanted }

        /// <summary>
        /// Checks run in a fixed order: player piece, then plant, then theft, then ripeness.
        /// </summary>
        internal static Why HarvestWhy(bool hasPickable, bool ripe, bool theft,
            bool plant, bool playerPiece)
        {
            if (!hasPickable)
            {
                return Why.None;
            }
            if (playerPiece)
            {
                return Why.PlayerPiece;
            }
            if (plant)
            {
                return Why.Plant;
            }
            if (theft)
            {
                return Why.Theft;
            }
            return ripe ? Why.Ripe : Why.NotRipe;
        }

        /// <summary>
        /// With plantedOk, player pieces and plants no longer block the harvest, but theft still
        /// does. Ripe planted items report RipePlanted so they can be counted separately.
        /// </summary>
        internal static Why HarvestWhyPlanted(bool hasPickable, bool ripe, bool theft,
            bool plant, bool playerPiece, bool plantedOk)
        {
            if (!plantedOk)
            {
                return HarvestWhy(hasPickable, ripe, theft, plant, playerPiece);
            }
            if (!hasPickable)
            {
                return Why.None;
            }
            if (theft)
            {
                return Why.Theft;
            }
            if (!ripe)
            {
                return Why.NotRipe;
            }
            return playerPiece || plant ? Why.RipePlanted : Why.Ripe;
        }
        // dojrzala, takze posadzona
        internal static bool IsRipe(Why w) { return w == Why.Ripe || w == Why.RipePlanted; }

        internal static string WhyName(Why w)
        {
            switch (w)
            {
                case Why.Ripe: return "dojrzała";
                case Why.RipePlanted: return "dojrzała posadzona";
                case Why.NotRipe: return "niedojrzała";
                case Why.Theft: return "alarm";
                case Why.Plant: return "sadzonka";
                case Why.PlayerPiece: return "gracza";
                default: return "bez rośliny";
            }
        }

        internal static Kind ClassifyPlanted(bool hasPickable, bool ripe, bool theft,
            bool plant, bool playerPiece, bool tree, bool log, bool destructible,
            bool spawner, int destType, float maxHealth, int chopModifier, bool plantedOk)
        {
            // With plantedOk, any pickable is decided only by ripeness and theft, bypassing the
            // skip for pieces and plants.
            if (plantedOk && hasPickable)
            {
                return ripe && !theft ? Kind.Harvest : Kind.Skip;
            }
            return Classify(hasPickable, ripe, theft, plant, playerPiece, tree, log,
                destructible, spawner, destType, maxHealth, chopModifier);
        }

        /// <summary>
        /// why needs at least 7 entries: 1 Ripe, 2 NotRipe, 3 Theft, 4 Plant, 5 PlayerPiece, 6
        /// RipePlanted. Index 0 is not printed.
        /// </summary>
        internal static string HarvestLine(int plants, int colliders, int noPlant,
            int[] why, int harvested, int overCap, int bufFull, bool plantedOn,
            IList<string> sample)
        {
            // why[] indeksowane wartosciami Why
            return "Świat: zbiór Laguz" +
                " – roślin w zasięgu " + plants +
                " (zderzaczy w skanie " + colliders + ", w tym bez rośliny " + noPlant + ")" +
                ": dojrzałych " + (why[1] + why[6]) +
                " (w tym posadzonych przez gracza " + why[6] +
                ", zebrano " + harvested + ")" +
                ", niedojrzałych lub już zebranych " + why[2] +
                ", z alarmem kradzieży " + why[3] +
                ", sadzonek " + why[4] +
                ", gracza " + why[5] +
                ", ponad limit lotu " + overCap +
                ", bufor pełny " + bufFull + " razy" +
                ", zbiór posadzonych " + (plantedOn ? "włączony" : "wyłączony") +
                (sample != null && sample.Count > 0
                    ? ", przykłady: " + string.Join("; ", sample) : "");
        }

        // 0.42.156: czy roslina jest dosc nisko pod torem lotu: 1,4 m, szerzej 2,7 m
        internal static bool ReachesBelow(float pathY, float plantY, bool wide)
        {
            // The limit is inclusive; a plant above the path gives a negative difference and
            // always passes.
            return pathY - plantY <= (wide ? NewReachDown : OldReachDown);
        }

        // 0.42.156: szacowany koszt klatki w ms
        internal const float CostClassifyMs = 0.004f;
        internal const float CostActionMs = 0.30f;

        internal static float FrameCostMs(int classified, int actions)
        {
            // For example, 32 classifications and 3 actions give 0.128 + 0.9 = 1.028 ms.
            return classified * CostClassifyMs + actions * CostActionMs;
        }
    }

    // 0.42.156: kolejka z limitem; przy przepelnieniu nowe elementy odpadaja,
    // a licznik Dropped mowi ile ich bylo.
    internal sealed class MagiaCutQueue<T>
    {
        /// <summary>
        /// Slots before _head have already been taken and are dropped only on compaction.
        /// </summary>
        private readonly List<T> _items = new List<T>();
        private int _head;
        private readonly int _max;
        internal int Dropped;

        /// <summary>
        /// A max of 0 or less makes every Enqueue fail and count as dropped.
        /// </summary>
        internal MagiaCutQueue(int max) { _max = max; }

        internal int Count { get { return _items.Count - _head; } }

        // false = kolejka byla pelna, element nie wszedl
        internal bool Enqueue(T x)
        {
            if (Count >= _max)
            {
                Dropped++;
                return false;
            }
            // kompaktujemy od czasu do czasu
            if (_head > 32 && _head * 2 > _items.Count)
            {
                _items.RemoveRange(0, _head);
                _head = 0;
            }
            _items.Add(x);
            return true;
        }

        internal bool TryTake(out T x)
        {
            if (_head >= _items.Count)
            {
                x = default(T);
                return false;
            }
            // Advancing _head without removing keeps TryTake from shifting the list.
            x = _items[_head++];
            return true;
        }
    }
}
