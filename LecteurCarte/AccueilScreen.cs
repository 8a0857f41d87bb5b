/*
 * Builds the home dashboard for the loaded card. It shows the driver and card details, how
 * recently the card was downloaded and an expiry warning. It then adds four tiles for weekly,
 * two-week and monthly hours and for reduced daily rests, a seven-day chart and a three-month
 * table. Every figure is measured from the end of the available data range rather than from the
 * clock, unless that range is missing.
 */
using TachoCore;

namespace LecteurCarte;

public class AccueilScreen : Screen
{
    public AccueilScreen() : base("Accueil")
    {
        // When NeedCard() returns false, the constructor stops here and none of the dashboard is
        // built.
        if (!NeedCard()) return;
        var a = AppState.A;
        var card = AppState.Card;
        var s = a.S;
        // The name from the settings wins when it is not blank; otherwise the card's name is used,
        // which is null when no card is loaded.
        var name = !string.IsNullOrWhiteSpace(s.NomConducteur) ? s.NomConducteur : card?.FullName;

        // raccourci juste sous la barre des titres
        Top(Ui.Row(Ui.B("📂  Importer un fichier de carte (.ddd)", (_, _) => ArchivesScreen.ImportFiles(), 380)));

        // infos carte, dernière lecture, validité
        Top(Ui.L($"{name}    •    Carte n° {card?.CardNumber}    •    valable jusqu'au {card?.CardExpiry:dd/MM/yyyy}    •    {card?.Generation}", Ui.Big));
        // Takes the newest write time among archive paths that still exist; with none,
        // DefaultIfEmpty yields DateTime.MinValue.
        var last = AppState.Store.Archives.Where(File.Exists).Select(File.GetLastWriteTime)
            .DefaultIfEmpty(default).Max();
        // 999 forces the red warning when no archive exists; days are truncated, so 27.9 days
        // counts as 27 and stays green.
        int since = last == default ? 999 : (int)(DateTime.Now - last).TotalDays;
        Top(Ui.L(since < 28 ? $"✔ Dernière lecture de la carte il y a {since} jour(s) (obligation : au moins tous les 28 jours, prochaine avant le {last.AddDays(28):dd/MM})."
            : $"⚠ Dernière lecture de la carte il y a {since} jours : la carte doit être téléchargée au moins tous les 28 jours.", Ui.Base, since >= 28 ? Color.DarkRed : Color.DarkGreen));
        // Also fires for a card that has already expired, because the day difference is then
        // negative.
        if (card?.CardExpiry is DateTime exp && (exp - DateTime.Today).TotalDays < 60)
            Top(Ui.L($"⚠ Votre carte expire le {exp:dd/MM/yyyy} : demandez son renouvellement (au moins 15 jours ouvrables avant).", Ui.Base, Color.DarkRed));

        // Reference day: the end of the available range, or today when Available() returns null.
        var today = a.Available()?.To ?? DateTime.Today;
        var ws = Analyzer.WeekStart(today);
        double semaine = a.Services.Where(s => s.Date >= ws && s.Date <= today).Sum(s => s.Conduite);
        // Previous week is the seven days before ws; both sums are compared with hours × 60, so
        // they are minutes.
        double prev = a.Services.Where(s => s.Date >= ws.AddDays(-7) && s.Date < ws).Sum(s => s.Conduite);
        var m0 = new DateTime(today.Year, today.Month, 1);
        double mois = a.Services.Where(s => s.Date >= m0 && s.Date <= today).Sum(s => s.Effectif);
        int reduits = 0;
        // Walks the services newest first, counting rests of 540 to 659 minutes until one of at
        // least 1440 is reached; rests 600, 700, 560, 1500 give 2.
        foreach (var ch in a.Services.AsEnumerable().Reverse())
        {
            if (ch.RestAfter is not double ra) continue;
            if (ra >= 1440) break;
            if (ra < 660 && ra >= 540) reduits++;
        }
        var box = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        // Labels docked Top stack with the last added at the top, so the title appears above the
        // value and the subtitle.
        void Tuile(string t, string v, string sub, bool bad)
        {
            var p = new Panel { Width = 250, Height = 100, BackColor = bad ? Ui.Red : Ui.Blue, Margin = new Padding(6) };
            p.Controls.Add(new Label { Text = sub, Dock = DockStyle.Top, Font = Ui.Small, Height = 24 });
            p.Controls.Add(new Label { Text = v, Dock = DockStyle.Top, Font = new Font("Segoe UI", 20, FontStyle.Bold), Height = 44 });
            p.Controls.Add(new Label { Text = t, Dock = DockStyle.Top, Font = Ui.Base, Height = 26 });
            box.Controls.Add(p);
        }
        Tuile("Conduite cette semaine", Fmt.H(semaine), "reste " + Fmt.H(Math.Max(0, 56 * 60 - semaine)) + " sur 56h", semaine > 56 * 60);
        Tuile("Conduite sur 2 semaines", Fmt.H(semaine + prev), "reste " + Fmt.H(Math.Max(0, 90 * 60 - semaine - prev)) + " sur 90h", semaine + prev > 90 * 60);
        // Overtime starts at Hs1Mois hours; with 152 and 9300 minutes worked, HS shows 9300 − 9120
        // = 180 minutes. This tile is never red.
        Tuile($"Heures du mois ({m0:MMMM})", Fmt.H(mois), mois > s.Hs1Mois * 60 ? "dont HS : " + Fmt.H(mois - s.Hs1Mois * 60) : "HS à partir de " + Fmt.H(s.Hs1Mois * 60), false);
        Tuile("Repos journaliers réduits", $"{reduits} / 3", "depuis le dernier repos hebdo", reduits > 3);
        Top(box);

        Top(Ui.L("Dernière semaine", Ui.Big));
        var chart = Top(new WeekChartControl());
        chart.SetDays(today.AddDays(-6), 7, s.VueNuit);

        Top(Ui.L("3 derniers mois", Ui.Big));
        var grid = Ui.Grid(); grid.Dock = DockStyle.Top; grid.Height = 170; Top(grid);
        AutoScroll = true;
        Ui.Cols(grid, "Mois", "Cond.", "Travail", "Dispo", "Total", "Nuit", "HS 25 %", "HS 50 %");
        // Starts on the first day of the month two months back, so the table covers the current
        // month and the two before it.
        foreach (var p in a.Periods(m0.AddMonths(-2), today, OvertimeMode.Mois))
            grid.Rows.Add(p.Label, Fmt.H(p.Conduite), Fmt.H(p.Travail), Fmt.H(p.Dispo), Fmt.H(p.Effectif), Fmt.H(p.Nuit), Fmt.H(p.Hs1), Fmt.H(p.Hs2));
    }
}
