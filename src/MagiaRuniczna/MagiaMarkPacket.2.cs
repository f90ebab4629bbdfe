/*
 * Parses a packet of timed map marks: a duration, an entry count, then an object id, a position
 * and a kind for each entry. If any value fails validation, the whole packet is rejected.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaMarkPacket
    {
        /// <summary>
        /// Caps the entry count before any array is allocated.
        /// </summary>
        internal const int Limit = 128;

        internal sealed class Entry
        {
            internal ZDOID Id;
            internal Vector3 Pos;
            internal int Kind;
        }

        internal static bool Read(ZPackage pkg, out float duration, out Entry[] entries)
        {
            duration = 0f;
            entries = null;
            if (pkg == null)
            {
                return false;
            }

            try
            {
                float dur = pkg.ReadSingle();
                int count = pkg.ReadInt();
                // The duration must be finite and positive and must keep Time.time plus duration
                // finite, and the count must lie in 0..Limit; a count of 0 yields an empty array.
                if (!MagiaTx.Finite(dur) || dur <= 0f || !MagiaTx.Finite(Time.time + dur) || count < 0 || count > Limit)
                {
                    return false;
                }

                Entry[] read = new Entry[count];
                for (int i = 0; i < count; i++)
                {
                    ZDOID id = pkg.ReadZDOID();
                    Vector3 p = pkg.ReadVector3();
                    int kind = pkg.ReadInt();
                    // A non-finite coordinate or a kind outside 0–2 rejects the packet.
                    if (!MagiaTx.Finite(p.x) || !MagiaTx.Finite(p.y) || !MagiaTx.Finite(p.z) || kind < 0 || kind > 2)
                    {
                        return false;
                    }

                    read[i] = new Entry { Id = id, Pos = p, Kind = kind };
                }

                // The outputs are assigned only after every entry has passed, so any failure
                // leaves duration 0 and entries null.
                duration = dur;
                entries = read;
                return true;
            }
            catch (Exception exception)
            {
                // Exceptions thrown while reading are logged under this method's name and reported
                // as false.
                MagiaLog.Site(nameof(MagiaMarkPacket) + "." + nameof(Read), exception);
                return false;
            }
        }
    }
}
