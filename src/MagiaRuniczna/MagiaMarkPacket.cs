/*
 * Decodes a marker packet made of a positive duration and an entry count, followed by that many
 * id, position and kind triples. Every value is checked before it is accepted.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaMarkPacket
    {
        /// <summary>
        /// Upper bound on the entry count that Read accepts.
        /// </summary>
        internal const int Limit = 128;

        internal sealed class Entry
        {
            internal ZDOID Id;
            internal Vector3 Pos;
            internal int Kind;
        }

        /// <summary>
        /// The outputs stay 0 and null unless everything validates. The duration must be finite and
        /// positive, with Time.time + duration also finite. The count must lie within 0..Limit
        /// before the array is allocated, positions must be finite, and kinds must lie between Low
        /// and Enemy. Any exception while reading is logged and gives false.
        /// </summary>
        internal static bool Read(ZPackage pkg, out float duration, out Entry[] entries)
        {
            duration = 0f;
            entries = null;
            if (pkg == null)
                return false;
            try
            {
                float d = pkg.ReadSingle();
                int count = pkg.ReadInt();
                if (!MagiaTx.Finite(d) || d <= 0f || !MagiaTx.Finite(Time.time + d) || count < 0 ||
                    count > Limit)
                    return false;
                Entry[] list = new Entry[count];
                for (int i = 0; i < count; i++)
                {
                    ZDOID id = pkg.ReadZDOID();
                    Vector3 pos = pkg.ReadVector3();
                    int kind = pkg.ReadInt();
                    if (!MagiaTx.Finite(pos.x) || !MagiaTx.Finite(pos.y) || !MagiaTx.Finite(pos.z) ||
                        kind < MagiaMarkKind955.Low || kind > MagiaMarkKind955.Enemy)
                        return false;
                    list[i] = new Entry { Id = id, Pos = pos, Kind = kind };
                }
                duration = d;
                entries = list;
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaMarkPacket.Read", e);
                return false;
            }
        }
    }
}
