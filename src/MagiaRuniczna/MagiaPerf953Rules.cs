/*
 * Frame-budget rules for spreading icon work over frames and cycling through map stages.
 */
namespace MagiaRuniczna {
	// ===== Reguły wydajności (953, czyste, testowane bez silnika) =====
	internal static class MagiaPerf953Rules {
		internal const double IconBudgetMs = 6.0; // cel: milisekundy na klatkę
		internal const int IconMaxPerFrame = 8;
		internal const double NornWatchSec = 3.0;
		internal const double CachedIconMs = 4.0;
		internal const int MapStages = 3;
		internal static bool YieldAfter(double frameMs, int doneThisFrame) {
			if (doneThisFrame <= 0) return false; // nigdy nie przerywamy przed pierwszą ikoną
			// Example: 3 icons at 6.2 ms yields; 8 icons at 1 ms also yields.
			return frameMs >= IconBudgetMs || doneThisFrame >= IconMaxPerFrame;
		}
		internal static int NextMapStage(int stage) {
			// Cycles 0, 1, 2, 3, then back to 0; MapStageName names only stages 1 to 3.
			return stage < MapStages ? stage + 1 : 0;
		}
		internal static string MapStageName(int stage) {
			switch (stage) {
				case 1: return "mapa";
				case 2: return "maska lasu";
				case 3: return "wysokości";
				default: return "?";
			}
		}
	}
}
