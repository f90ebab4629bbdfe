// The game's stand-in: placeholder Inventory for the UI part until the characters part's lands.
public class Inventory { }
