namespace MagiaRuniczna
{
    /// <summary>Rodzaje broni inżyniera (jak KindOfPrefab956: 6 = Młot Jotunów; 7 = mechaniczny klucz Jotunów).</summary>
    internal enum MagicKind
    {
        None = 0,
        EngineerMlot = 6,
        EngineerJotunKluczMech = 7
    }
}
