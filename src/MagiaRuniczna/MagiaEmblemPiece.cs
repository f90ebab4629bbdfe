using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // Emblemat i sztandar: skala zapisana w ZDO, więc dociąga ją klient i przetrwa zapis/wczytanie.
    public class MagiaEmblemPiece : MonoBehaviour
    {
        public bool AlignToSurface;

        private void Awake()
        {
            try
            {
                ZNetView view = GetComponent<ZNetView>();
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo == null) return;

                float scale = zdo.GetFloat(MagiaEmblemRules.ZScale, 0f);
                // Only the owner writes the scale, and only while placing with nothing stored yet,
                // so later loads and other clients read the saved value instead of the local
                // pending size.
                if (scale <= 0f && MagiaEmblem.Placing && view.IsOwner())
                {
                    // pierwsze wstawienie – zapisz wybrany rozmiar
                    scale = MagiaEmblem.PendingScale;
                    zdo.Set(MagiaEmblemRules.ZScale, scale);
                }
                // FromZdo maps a missing or zero value to the default size and clamps the rest to
                // 0.25..4.
                transform.localScale = Vector3.one * MagiaEmblemRules.FromZdo(scale);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEmblemPiece.Awake", e); }
        }
    }
}
