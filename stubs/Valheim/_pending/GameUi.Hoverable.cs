// The game's stand-in: placeholder Hoverable for the UI part until the characters part's lands.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
