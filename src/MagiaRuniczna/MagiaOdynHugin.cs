/*
 * Hugin is a Unity component that passes the game's hover and use calls on to the MagiaOdynSite in
 * Site, which must be assigned after the component is added; with no site it shows empty text and
 * refuses use.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Wieszcz Hugin: napis po najechaniu i użycie przekazuje do swojego MagiaOdynSite.
    /// </summary>
    internal sealed class MagiaOdynHugin : MonoBehaviour, Hoverable, Interactable
    {
        internal MagiaOdynSite Site;

        public string GetHoverText()
        {
            if (Site == null) return "";
            return Site.Hover();
        }

        public string GetHoverName() => "Hugin";

        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held press returns false, so only a single press reaches the site.
            if (hold || Site == null) return false;
            try
            {
                // The as cast gives null for a Humanoid that is not a Player, and that null is
                // passed on as is.
                return Site.Interact((user as Player), alt);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaOdynHugin.Interact", e);
                return false;
            }
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
