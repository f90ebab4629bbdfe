// The game's stand-in: placeholder Vector2i for the UI part until the world part's lands.
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}
