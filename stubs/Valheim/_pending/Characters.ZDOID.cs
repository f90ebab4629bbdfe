// The game's stand-in: ZDOID placeholder (the world part owns it) with what the characters part uses.
public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID; public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID z && z == this;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
}
