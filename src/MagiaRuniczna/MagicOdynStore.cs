/*
 * Plain data holders for the Odyn network: quest definitions, conditions, rewards, offers built
 * from them, and a mutable shared quest state with a member list. The only behaviour is splitting
 * comma lists in OdynQuest's constructor and copying OdynState.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Definicje zadan, warunkow i darow Sieci Odyna oraz wspolny stan.

    internal sealed class OdynQuest
    {
        public int Id;
        public OdynKind Kind;
        public int Biome;
        public string[] Targets;
        public int Base, PerTier;
        public bool Hard;
        public int MinTier;
        public string Title, What;
        public int Param;
        public string[] Victims;
        public int Ctx;

        public OdynQuest(int id, OdynKind kind, int biome, string targets, int baseN, int perTier,
            bool hard, int minTier, string title, string what, int param = 0, string victims = null,
            int ctx = 0)
        {
            Id = id; Kind = kind; Biome = biome;
            // A null or empty list becomes an empty array, so Targets and Victims are never null
            // after construction. Items are split on commas without trimming.
            Targets = string.IsNullOrEmpty(targets) ? new string[0] : targets.Split(',');
            Base = baseN; PerTier = perTier; Hard = hard; MinTier = minTier;
            Title = title; What = what; Param = param;
            Victims = string.IsNullOrEmpty(victims) ? new string[0] : victims.Split(',');
            Ctx = ctx;
        }
    }

    internal sealed class OdynCond
    {
        public int Id;
        public string Name, Hook;
        public OdynCond(int id, string name, string hook) { Id = id; Name = name; Hook = hook; }
    }

    internal sealed class OdynReward
    {
        public int Id, Seconds, MinTier;
        public string Key, Name, Desc;
        public bool Strong;
        public bool Item;

        public OdynReward(int id, string key, string name, string desc, int seconds,
            bool strong, int minTier, bool item = false)
        {
            Id = id; Key = key; Name = name; Desc = desc; Seconds = seconds;
            Strong = strong; MinTier = minTier;
            Item = item;
        }
    }

    internal sealed class OdynOffer
    {
        public int Quest, Need, C1, C2, Reward, Biome;
    }

    // Wspolny stan zadania.
    internal sealed class OdynState
    {
        public int Phase, Seq, Quest, Need, Have, C1, C2, Reward, Biome, Tier, Reason;
        public long Deadline, ZUser, ZId, Cooldown, Px, Pz, Started;
        public List<long> Members = new List<long>();

        public OdynState Copy()
        {
            // MemberwiseClone copies every field, and Members then gets its own list. Adding or
            // removing members on the copy therefore leaves the original's list unchanged.
            OdynState c = (OdynState)MemberwiseClone();
            c.Members = new List<long>(Members);
            return c;
        }
    }
}
