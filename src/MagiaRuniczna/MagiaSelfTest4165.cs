/*
 * Runs a fixed list of checks against the Magia rule classes and folds them into one verdict. The
 * T delegate counts every check in n and, for each false one, appends "[FAIL] label; " to sb. Run
 * returns true only when nothing failed. detail is then "N testów", otherwise it holds the joined
 * failure labels, and checks always receives the total.
 */
using System;
using System.Text;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest4165
    {
        internal static bool Run(out string detail, out int checks)
        {
            int n=0, fail=0;
            StringBuilder sb=new StringBuilder();
            Action<bool,string> T=delegate(bool ok,string h){ n++; if (!ok){ fail++; sb.Append("[FAIL] ").Append(h).Append("; "); } };
            int b;
            // Both Credit checks need a true return and b == 10; the same b is reused as the out
            // target across calls.
            T(MagiaStarRules.Credit(10,7,3,out b) && b==10, "zwrot esencji po pobraniu");
            T(MagiaStarRules.Credit(10,10,3,out b) && b==10, "zwrot esencji jest jednorazowy");
            T(MagiaStarRules.Debit(10,10,3,out b) && b==7 && MagiaStarRules.Debit(10,7,3,out b) && b==7, "pobranie esencji bez drugiej opłaty");
            T(MagiaStarRules.CollectTimedOut(true,false,20,10) && !MagiaStarRules.CollectTimedOut(true,true,20,10) && !MagiaStarRules.CollectTimedOut(false,false,20,10), "termin płatności po starcie zbiórki");
            T(MagiaStarRules.ShouldJournalMeteor(true,false) && !MagiaStarRules.ShouldJournalMeteor(true,true) && !MagiaStarRules.ShouldJournalMeteor(false,false), "Kronika tylko po powstaniu bryły");
            string c;
            // Arguments evaluate left to right, so SelfTest assigns c before the label
            // concatenates it, and the nested detail lands in any failure text.
            T(MagiaCraftRefund4165Rules.SelfTest(out c), "zwrot do źródła: "+c);
            string d;
            T(MagiaTrailFile4165Rules.SelfTest(out d), "zapis szlaków: "+d);
            string e;
            T(MagiaSpear4165Rules.SelfTest(out e), "włócznia: "+e);
            string f;
            T(MagiaStarSteel4164Rules.SelfTest(out f), "ikona = świat: "+f);
            string g;
            T(MagiaQuests975Rules.SelfTest(out g), "ścieżka runisty: "+g);
            T(MagiaWardFehuFeedRules.TimeoutShouldRefund(0, 3, 3) && !MagiaWardFehuFeedRules.TimeoutShouldRefund(0, 3, 4), "Fehu: zwrot przy timeout bez przyjęcia");
            checks=n;
            detail=fail==0 ? n.ToString()+" testów" : sb.ToString();
            return fail==0;
        }
    }
}
