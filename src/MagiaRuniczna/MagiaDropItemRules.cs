namespace MagiaRuniczna
{
    /// <summary>Zwrot przedmiotów na ziemię: przez ItemDrop.DropItem gry (nowa ścieżka) zamiast własnego klonu prefabu.</summary>
    internal static class MagiaDropItemRules
    {
        internal const bool PreferDropItemApi_NEW = true;
    }
}
