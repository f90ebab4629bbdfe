namespace MagiaRuniczna
{
    // Wspólna, deterministyczna kolejność. offset>0 oddala się od turn; offset<0
    // biegnie przed turn. Każdy gracz uzyskuje tę samą listę bez lokalnych stempli.
    internal static class MagiaSupplyOrder
    {
        internal static int Index(int turn, int offset, int count)
        {
            // An empty list maps to index 0.
            if (count <= 0) return 0;
            // Summed in long so turn plus offset cannot overflow int.
            long raw = (long)turn + offset;
            long value = raw % count;
            // C# % keeps the sign of the dividend; for example turn 0, offset -1, count 5 gives
            // -1, wrapped to 4.
            return (int)(value < 0 ? value + count : value);
        }
    }
}
