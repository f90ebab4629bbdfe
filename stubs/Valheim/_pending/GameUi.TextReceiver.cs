// The game's stand-in: placeholder TextReceiver for the UI part until the characters part's lands.
public interface TextReceiver { string GetText(); void SetText(string text); }
