using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Test Pasa. Sama prezentacja wyniku, bez Unity ani gry: czytelny raport
    /// tego, co budzi sie samo, co trzeba niepostrzezenie sprowokowac (zabic
    /// kogos, rzucic efekt), co dziala tylko pasywnie, a co nie wklada sie w
    /// ogole.
    /// </summary>
    internal static class MagiaTestPasRules
    {
        internal const string CmdName = "mr_testpas";
        /// <summary>Czas na jeden efekt, zanim test go oceni.</summary>
        internal const float SekundNaEfekt = 1.2f;
        internal enum Ocena
        {
            /// <summary>zadzialal bez niczyjej pomocy</summary>
            Dziala,
            /// <summary>rejestrator go widzi: kod sam zapyta o okazje</summary>
            Pilnowany,
            /// <summary>zmienila sie statystyka postaci</summary>
            Statystyka,
            /// <summary>powinien zmienic statystyke postaci, a sie nie zmienila</summary>
            StatystykaBrak,
            /// <summary>budzi sie tylko w konkretnej sytuacji, ktora ten test trudno precyzyjnie wywolac</summary>
            Sytuacja,
            /// <summary>nie wlozyl sie na Pas w ogole</summary>
            Blad
        }

        internal sealed class Wynik
        {
            public string Id;
            public string Nazwa;
            public string Runa;
            public Ocena O;
            public string Uwaga;
        }

        internal static Ocena Ocen(bool setOk, bool fired, bool asked, bool statHook, bool statZmiana)
        {
            if (!setOk) return Ocena.Blad;
            // Stat effects are judged only by the stat change, whatever the probe saw.
            if (statHook) return statZmiana ? Ocena.Statystyka : Ocena.StatystykaBrak;
            // Fired outranks asked, so an effect both asked and fired counts as working.
            if (fired) return Ocena.Dziala;
            return asked ? Ocena.Pilnowany : Ocena.Sytuacja;
        }

        internal static string Opis(Ocena o)
        {
            switch (o)
            {
                case Ocena.Dziala: return "DZIAŁA (zadziałał sam w spokoju)";
                case Ocena.Pilnowany: return "CZEKA NA OKAZJĘ (kod go sprawdza na bieżąco)";
                case Ocena.Statystyka: return "DZIAŁA (statystyka postaci się zmieniła)";
                case Ocena.StatystykaBrak: return "PROBLEM: statystyka postaci się NIE zmieniła";
                case Ocena.Sytuacja: return "DO SPRAWDZENIA W WALCE (budzi się dopiero przy ciosie, bloku, upadku, rzucie runy…)";
                default: return "PROBLEM: nie dało się go włożyć na Pas";
            }
        }

        internal static string Raport(List<Wynik> l)
        {
            StringBuilder sb = new StringBuilder();
            // Six counters, one per Ocena value in declaration order; adding a value needs this,
            // the loop below and the order list changed.
            int[] n = new int[6];
            foreach (Wynik w in l) n[(int)w.O]++;
            sb.Append("TEST PASA: ").Append(l.Count).Append(" efektów\n");
            for (int k = 0; k < 6; k++)
                sb.Append("  ").Append(Opis((Ocena)k)).Append(": ").Append(n[k]).Append('\n');
            // najpierw to, co trzeba poprawic, na koncu zwykle budzace sie
            foreach (int k in new int[] { 5, 3, 4, 1, 2, 0 })
            {
                if (n[k] == 0) continue;
                sb.Append("\n== ").Append(Opis((Ocena)k)).Append(" ==\n");
                foreach (Wynik w in l)
                    if ((int)w.O == k)
                        sb.Append(w.Id).Append("  ").Append(w.Runa).Append(" – ").Append(w.Nazwa)
                          .Append(string.IsNullOrEmpty(w.Uwaga) ? "" : "  (" + w.Uwaga + ")").Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Logika oceny i raportu jest czysta (bez Unity i bez gry).</summary>
        internal static bool SelfTest(out string why)
        {
            // why is set before each stage so a false result names the stage that failed.
            why = "ocena";
            if (Ocen(false, true, true, false, false) != Ocena.Blad) return false;     // nieudane wlozenie zawsze problem, co by sie jeszcze stalo
            if (Ocen(true, false, false, true, false) != Ocena.StatystykaBrak) return false; // statystyka bez zmiany to problem
            if (Ocen(true, false, false, true, true) != Ocena.Statystyka) return false;
            if (Ocen(true, true, true, false, false) != Ocena.Dziala) return false;    // ten silniejszy z pary
            if (Ocen(true, false, true, false, false) != Ocena.Pilnowany) return false;
            if (Ocen(true, false, false, false, false) != Ocena.Sytuacja) return false;
            why = "raport";
            List<Wynik> l = new List<Wynik> { new Wynik { Id = "A_1", Nazwa = "x", Runa = "A", O = Ocena.StatystykaBrak } };
            string r = Raport(l);
            if (r.IndexOf("PROBLEM", StringComparison.Ordinal) < 0 || r.IndexOf("A_1", StringComparison.Ordinal) < 0) return false;
            why = "test pasa ok";
            return true;
        }
    }
}
