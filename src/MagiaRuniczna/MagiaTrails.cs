/*
 * Value types and the record for trails: points on the X/Z plane, an owner-plus-id key with value
 * equality for use as a dictionary key, and the trail itself with points, look, revision counters,
 * label and flags. The trail caches derived geometry (fill triangles, centroid, bounds) lazily,
 * and Clone copies the points and clears those caches.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal struct TrailPt
    {
        public float X, Z;
        public TrailPt(float x, float z) { X = x; Z = z; }
    }

    internal struct TrailKey : IEquatable<TrailKey>
    {
        public long Owner;
        public uint Id;
        public TrailKey(long owner, uint id) { Owner = owner; Id = id; }
        /// <summary>
        /// Two keys are equal only when both owner and id match.
        /// </summary>
        public bool Equals(TrailKey o) { return o.Owner == Owner && o.Id == Id; }
      public override bool Equals(object obj) { return obj is TrailKey && Equals((TrailKey)obj); }
            /// <summary>
            /// Combines the owner's hash with the id, so keys that are equal always hash the same.
            /// </summary>
            public override int GetHashCode() { return Owner.GetHashCode() * 397 ^ (int)Id; }
        public override string ToString() { return Owner + "/" + Id; }
    }

    internal sealed class TrailData
    {
        public long Owner;
        public uint Id;
        public byte Style, Color, Width;
        public ushort Rev;
        // Etykieta obszaru + flagi: bit0 = wypełnienie wyłączone.
        // Meta ma własny licznik (MetaRev).
        public List<TrailPt> Pts = new List<TrailPt>();
        public string Label = "";
        public byte Flags;
        public ushort MetaRev;

        /// <summary>
        /// Built fresh on each access, so the key follows any change to Owner or Id.
        /// </summary>
        public TrailKey Key { get { return new TrailKey(Owner, Id); } }

        public bool SameLook(byte style, byte color, byte width)
        {
            return Style == style && Color == color && Width == width;
        }

        public TrailData Clone()
        {
            var t = (TrailData)MemberwiseClone();
            // The clone gets its own point list and cleared caches, so it recomputes from its own
            // points.
            t.Pts = new List<TrailPt>(Pts);   // własna kopia punktów; wartości liczone od nowa
            t._bb = false;
            t._fillOk = false; t._fill = null; t._cOk = false;
            return t;
        }

        public bool Closed { get { return TrailRules.IsClosed(Pts); } }
        /// <summary>
        /// Fill is on when bit 0 of Flags is clear and the trail is closed.
        /// </summary>
        public bool FillOn { get { return (Flags & 1) == 0 && Closed; } }

        // Triangulacja liczona leniwie i raz na szlak.
        private List<TrailPt> _fill;
        private bool _fillOk;
        public List<TrailPt> FillTris()
        {
            // Cached after the first call, including a null result; changing Pts or Flags
            // afterwards does not update the cached value.
            if (!_fillOk) { _fillOk = true; _fill = FillOn ? TrailRules.Triangulate(Pts) : null; TrailRules.FillBuilds++; }
            return _fill;
        }

        private TrailPt _c;
        private bool _cOk;
        public TrailPt Centroid()
        {
            if (!_cOk) { _cOk = true; _c = TrailRules.Centroid(Pts); }
            return _c;
        }

        // Bounding box liczony leniwie i raz.
        private bool _bb;
        private float _x0, _z0, _x1, _z1;
        public void Bounds(out float x0, out float z0, out float x1, out float z1)
        {
            // An empty trail is rescanned on every call and returns MaxValue/MinValue sentinels,
            // so x0 > x1; for a non-empty trail the box is computed once.
            if (!_bb || Pts.Count == 0)
            {
                _x0 = _z0 = float.MaxValue;
                _x1 = _z1 = float.MinValue;
                foreach (var p in Pts)
                {
                    if (p.X < _x0) _x0 = p.X;
                    if (p.X > _x1) _x1 = p.X;
                    if (p.Z < _z0) _z0 = p.Z;
                    if (p.Z > _z1) _z1 = p.Z;
                }
                _bb = Pts.Count > 0;
            }
            x0 = _x0; z0 = _z0; x1 = _x1; z1 = _z1;
        }
    }
}
