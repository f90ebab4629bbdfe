// The game's stand-in: placeholder Recipe for the UI part until the characters part's lands.
using Object = UnityEngine.Object;

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
