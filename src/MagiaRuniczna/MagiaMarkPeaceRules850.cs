namespace MagiaRuniczna
{
    /// <summary>v0.3.144: logika „Oznacz pokojowy / Brak pokojowego” do selftestu.</summary>
    internal static class MagiaMarkPeaceRules850
    {
        /// <summary>Peaceful = jest gracz lub gracze, a ty nie jesteś im wrogi.</summary>
        internal static bool PeacefulByGame(bool havePlayer, bool enemyOfPlayer)
        {
            // Peaceful only when a player is present; with no player the result is false whatever
            // the enemy flag says.
            return havePlayer && !enemyOfPlayer;
        }
    }
}
