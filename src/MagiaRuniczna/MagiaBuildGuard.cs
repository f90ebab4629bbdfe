using System;
using UnityEngine;

namespace MagiaRuniczna {
    /// <summary>
    /// Jedno pytanie: czy gracz teraz coś stawia – tryb stawiania albo narzędzie
    /// budowy (m_buildPieces) w którejkolwiek ręce. Wynik liczony raz na klatkę.
    /// </summary>
    public static class MagiaBuildGuard {
        private static int s_frame = -1;
        private static bool s_val = false;

        public static bool Building() {
            // Cached per frame: the first call in a frame computes and later calls return that
            // value, including a false left by an exception.
            var f = Time.frameCount;
            if (f == s_frame) {
                return s_val;
            }
            s_frame = f;
            s_val = false;
            try {
                var pl = Player.m_localPlayer;
                if (pl != null) {
                    // Nie tylko prawa – lewa też niesie swoje m_buildPieces.
                    s_val = Rule(pl.InPlaceMode(), HasBuildTool(pl.RightItem) || HasBuildTool(pl.LeftItem));
                }
            } catch (Exception e) {
                MagiaLog.Site("MagiaScrollLatch.Building#1", e);
            }
            return s_val;
        }

        private static bool HasBuildTool(ItemDrop.ItemData it) {
            // Any item whose shared data carries a build piece table counts as a build tool, even
            // an empty one.
            return it != null && it.m_shared != null && it.m_shared.m_buildPieces != null;
        }

        // Zasada bez Unity: pojedynczy OR, żeby nie dało się po cichu zgubić żadnego guarda.
        internal static bool Rule(bool inPlaceMode, bool buildToolInHand) {
            return inPlaceMode || buildToolInHand;
        }
    }
}
