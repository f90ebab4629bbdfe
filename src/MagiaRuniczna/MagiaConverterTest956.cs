/*
 * Drives a converter piece found on a GameObject for testing. Fill optionally adds shard items to
 * the piece's container, totals the points of everything inside and counts the shards, reads the
 * stored remainder from the piece's ZDO, and returns the status line the panel would show for that
 * conversion. Open triggers the container's own interaction for a player. PanelShown reports
 * whether the patches currently track an open piece. Each method catches any exception, logs it
 * under its own site name and returns false.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Testowy przełącznik konwertera — sprawdza przeliczenie i napis na panelu konwertera
    /// na żywym komponencie, bez czekania na pełny test w grze.
    /// </summary>
    internal static class MagiaConverterTest956
    {
        /// <summary>Wrzuca do konwertera podaną liczbę odłamków, liczy punkty w pojemniku i przelicza pulę.</summary>
        internal static bool Fill(GameObject conv, int shards, out string line, out int shardsIn, out long pts)
        {
            // The out values are set before the try. A missing piece therefore leaves them empty
            // and zero, while after an exception they hold whatever was counted before it.
            line = "";
            shardsIn = 0;
            pts = 0;
            try
            {
                MagiaConverterPiece piece = conv != null ? conv.GetComponentInChildren<MagiaConverterPiece>() : null;
                if (piece == null || piece.Container == null)
                {
                    return false;
                }
                Inventory inv = piece.Container.GetInventory();
                // A zero or negative count adds nothing, so Fill(conv, 0, ...) only reads the
                // current contents.
                if (shards > 0)
                {
                    inv.AddItem("MagiaRuniczna_OdlamekEsencji", shards, 1, 0, 0L, "", false, false);
                }
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    // Points are summed over every stack, shard or not, while shardsIn counts only
                    // the stacks that IsShard accepts.
                    pts += MagiaConverterPoints.StackPoints(MagiaConverterFilter.PointsPerPiece(it), it.m_stack);
                    if (MagiaOdlamek955.IsShard(it))
                    {
                        shardsIn += it.m_stack;
                    }
                }
                long rem = 0;
                // Without a valid network view there is no ZDO, so the remainder starts at 0.
                ZDO z = piece.Nview != null && piece.Nview.IsValid() ? piece.Nview.GetZDO() : null;
                if (z != null)
                {
                    rem = z.GetLong("mr_prz_reszta", 0L);
                }
                int per = MagiaConverterConfig.PerEssence;
                // The gained amount and the new remainder come from the stored remainder, the
                // point total and PerEssence. Fill itself writes nothing back to the ZDO, so it
                // only previews the result.
                MagiaConverterPoints.Convert(rem, pts, per, out long gained, out long newRem);
                line = MagiaConverterPanel.ShortStatus937(pts, gained, newRem, per);
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaConverterTest956.Fill", e);
                return false;
            }
        }

        /// <summary>Otwiera panel konwertera [E] naturalną ścieżką (jak menu piec/rozbierz).</summary>
        internal static bool Open(GameObject conv, Player pl)
        {
            try
            {
                MagiaConverterPiece piece = conv != null ? conv.GetComponentInChildren<MagiaConverterPiece>() : null;
                if (piece == null || piece.Container == null || pl == null)
                {
                    return false;
                }
                // The panel opens by the same route a player's interaction takes, rather than
                // being shown directly.
                piece.Container.Interact(pl, false, false);
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaConverterTest956.Open", e);
                return false;
            }
        }

        /// <summary>Czy panel konwertera jest aktualnie odsłonięty.</summary>
        internal static bool PanelShown()
        {
            try
            {
                // True whenever OpenPiece returns a piece, and false after any exception.
                return MagiaConverterPatches.OpenPiece() != null;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaConverterTest956.Panel", e);
                return false;
            }
        }
    }
}
