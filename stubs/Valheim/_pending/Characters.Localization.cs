// The game's stand-in: Localization placeholder (another part owns it) with only what the characters part uses.


public class Localization
{
    public static Localization instance = new Localization();
    public string Localize(string text) => text;
}
