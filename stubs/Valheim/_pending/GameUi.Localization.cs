// The game's stand-in: placeholder Localization for the UI part until the world part's lands.
public class Localization
{
    public static Localization instance;
    public string Localize(string text) => text;
}
