using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.40.800: w postaci Ansuz nie można zmienić runy, dopóki postać trwa.</summary>
    internal static class MagiaFormLock
    {
        private const float NoticeCooldown = 3f;
        private static float s_noticeAt;

        /// <summary>W postaci Ansuz wybieralny jest tylko Ansuz.</summary>
        internal static bool MaySelect(bool inForm, MagiaRuneId id)
            => !inForm || id == MagiaRuneId.Ansuz;

        /// <summary>Kółko runy wraca do Ansuza gdy forma trwa.</summary>
        internal static bool MustForceAnsuz(bool inForm, MagiaRuneId active)
            => inForm && active != MagiaRuneId.Ansuz;

        internal static bool InForm
        {
            get
            {
                // Any exception while reading the form state is logged and treated as not
                // transformed, so selection stays open.
                try { return RuneOfAnsuz.AnsuzFormUpkeep.InForm; }
                catch (Exception ex) { MagiaLog.Site("MagiaFormLock.InForm", ex); return false; }
            }
        }

        internal static void Notice()
        {
            // The message shows at most once every 3 s while the player keeps trying to switch.
            if (UnityEngine.Time.time < s_noticeAt) return;
            s_noticeAt = UnityEngine.Time.time + NoticeCooldown;
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    "W postaci Ansuz nie zmienisz runy – najpierw wróć do swojej postaci", 0, null, false, true);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaFormLock.Notice", ex); }
        }

        /// <summary>
        /// Checks both rules with Kenaz as a sample rune other than Ansuz.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            // nim wejdzie, każda runa wybieralna
            bool ok = MaySelect(false, MagiaRuneId.Kenaz);
            // w formie Ansuz: niewybieralna, ale Ansuz dalej dostępny
            ok &= !MaySelect(true, MagiaRuneId.Kenaz);
            ok &= MaySelect(true, MagiaRuneId.Ansuz);
            // w formie wybór wraca do Ansuza
            ok &= MustForceAnsuz(true, MagiaRuneId.Kenaz);
            ok &= !MustForceAnsuz(false, MagiaRuneId.Kenaz);
            ok &= !MustForceAnsuz(true, MagiaRuneId.Ansuz);
            detail = ok ? "postać Ansuz: kółko i wybór innej runy zablokowane" : "reguła blokady postaci zła";
            return ok;
        }
    }
}
