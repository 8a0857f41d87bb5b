/*
 * Scans an Analyzer's activity timeline and services for breaches of driving, break, rest,
 * working-time and span limits, and returns them sorted by start time. All times are in minutes.
 * Each reported duration is the amount by which a maximum is exceeded or a minimum is missed.
 * Every finding passes through the local Add helper, which keeps only those that start within the
 * from–to range.
 */
using System.Linq;
namespace TachoCore;

/// <summary>Vérification indicative des durées des services et des repos (réglementation européenne, voyageurs).</summary>
public static class InfractionChecker
{
    public static List<Infraction> Check(Analyzer a, DateTime from, DateTime to)
    {
        var res = new List<Infraction>();
        // ----- conduite continue et pauses, cumulées sur les services consécutifs -----
        double drive = 0;
        bool short15 = false;
        DateTime blockStart = default;
        var alerted = false;
        // Driving time builds up across segments until a qualifying break resets it. Segments that
        // are neither driving nor rest leave the counters unchanged.
        foreach (var seg in a.Timeline)
        {
            if (seg.Act == Act.Conduite)
            {
                if (drive == 0) blockStart = seg.Start;
                drive += seg.Min;
                if (drive > 270 && !alerted) alerted = true;
                // Past 270 minutes, each further driving segment replaces the entry for the same
                // block with one that ends later. For example, 200 + 100 minutes reports 30, and a
                // further 20 minutes replaces that entry with 50.
                if (alerted) { res.RemoveAll(x => x.Nature.StartsWith("Conduite continue") && x.Start == blockStart); Add(blockStart, seg.End, "Conduite continue > 4h30", drive - 270, "Infraction", "Conduite cumulée " + Fmt.H(drive) + " sans pause réglementaire"); }
            }
            else if (seg.Act is Act.Repos)
            {
                // A single 45-minute break resets the count, and so does a 30-minute break after
                // an earlier one of at least 15. A break of 15 to 44 minutes on its own only sets
                // the first part of this split.
                if (seg.Min >= 45 || (short15 && seg.Min >= 30)) { drive = 0; short15 = false; alerted = false; }
                else if (seg.Min >= 15) short15 = true;
            }
        }
        // ----- 10 / 9 h par jour, 56 h par semaine -----
        foreach (var wk in a.Services.GroupBy(s => Analyzer.WeekStart(s.Date)))
        {
            int nine = 0;
            foreach (var s in wk.OrderBy(x => x.Start))
            {
                // Days above 600 minutes are always flagged and are not counted. Days of 541 to
                // 600 minutes are counted, and only the third and later ones in a week are
                // flagged.
                if (s.Conduite > 600) Add(s.Start, s.End, "Conduite journalière > 10h", s.Conduite - 600);
                else if (s.Conduite > 540) { if (++nine > 2) Add(s.Start, s.End, "Conduite journalière > 9h (plus de 2 fois dans la semaine)", s.Conduite - 540); }
            }
            double c = wk.Sum(x => x.Conduite);
            if (c > 56 * 60) Add(wk.Key, wk.Key.AddDays(7), "Conduite hebdomadaire > 56h", c - 56 * 60);
            double t = wk.Sum(x => x.Effectif);
            if (t > 48 * 60) Add(wk.Key, wk.Key.AddDays(7), "Temps de travail hebdomadaire > 48h", t - 48 * 60, "Avertissement", "Moyenne 48h / max 56h (grands routiers) à vérifier sur le trimestre");
            // conduite sur deux semaines consécutives
            double prev = a.Services.Where(x => Analyzer.WeekStart(x.Date) == wk.Key.AddDays(-7)).Sum(x => x.Conduite);
            // The previous week's driving is summed from services whose week starts seven days
            // earlier. It is zero when that week has no services.
            if (prev + c > 90 * 60) Add(wk.Key, wk.Key.AddDays(7), "Conduite sur deux semaines > 90h", prev + c - 90 * 60);
        }
        // ----- repos entre services -----
        int reduced = 0;
        DateTime lastWeeklyEnd = a.Services.FirstOrDefault()?.Start ?? default;
        for (int i = 0; i < a.Services.Count; i++)
        {
            var s = a.Services[i];
            if (s.RestAfter is { } rest)
            {
                // A gap of at least 24 hours counts as a weekly rest. It resets the reduced-rest
                // count and moves the six-day window to the next service's start.
                if (rest >= 24 * 60) { reduced = 0; lastWeeklyEnd = a.Services[i + 1].Start; if (rest < 45 * 60) Add(s.End, a.Services[i + 1].Start, "Repos hebdomadaire réduit (< 45h)", 45 * 60 - rest, "Avertissement", "À compenser avant la fin de la 3e semaine"); }
                else if (rest < 9 * 60) Add(s.End, a.Services[i + 1].Start, "Repos journalier insuffisant (< 9h)", 9 * 60 - rest);
                else if (rest < 11 * 60) { if (++reduced > 3) Add(s.End, a.Services[i + 1].Start, "Plus de 3 repos journaliers réduits entre deux repos hebdomadaires", 11 * 60 - rest); else Add(s.End, a.Services[i + 1].Start, "Repos journalier réduit (9h à 11h)", 11 * 60 - rest, "Information"); }
            }
            // A service that ends more than 144 hours after the last weekly rest is flagged, and
            // the window then restarts at that service's end.
            if (lastWeeklyEnd != default && (s.End - lastWeeklyEnd).TotalHours > 24 * 6)
            {
                Add(s.Start, s.End, "Repos hebdomadaire manquant (plus de 6 périodes de 24h)", (s.End - lastWeeklyEnd).TotalMinutes - 24 * 6 * 60);
                lastWeeklyEnd = s.End;
            }
        }
        // ----- pause insuffisante -----
        foreach (var s in a.Services)
        {
            // Only rest segments of at least 15 minutes count. In a 600-minute service, rests of
            // 20 and 10 minutes count as 20, which gives a shortfall of 25.
            var rest = s.Segs.Where(x => x.Act == Act.Repos && x.Min >= 15).Sum(x => x.Min);
            if (s.Effectif > 540 && rest < 45) Add(s.Start, s.End, "Pause insuffisante (45 min au-delà de 9h de travail)", 45 - rest);
            else if (s.Effectif > 360 && rest < 30) Add(s.Start, s.End, "Pause insuffisante (30 min au-delà de 6h de travail)", 30 - rest);
            if (s.NightWork0to5 && s.Effectif > 600) Add(s.Start, s.End, "Travail de nuit > 10h", s.Effectif - 600, "Infraction", "Travail effectif sur un service comprenant du travail entre 0h et 5h");
            if (s.Effectif > 720) Add(s.Start, s.End, "Temps de travail journalier > 12h", s.Effectif - 720);
            // Only the highest span threshold that is exceeded is reported.
            if (s.Amplitude > 900) Add(s.Start, s.End, "Amplitude > 15h", s.Amplitude - 900);
            else if (s.Amplitude > 780) Add(s.Start, s.End, "Amplitude > 13h (repos journalier réduit obligatoire)", s.Amplitude - 780, "Avertissement");
            else if (s.Amplitude > 720) Add(s.Start, s.End, "Amplitude > 12h", s.Amplitude - 720, "Avertissement");
        }
        return res.OrderBy(x => x.Start).ToList();

        void Add(DateTime s, DateTime e, string nat, double dur, string grav = "Infraction", string det = "")
        {
            // Only the start date is checked, inclusive at both ends; the end time plays no part.
            if (s.Date < from.Date || s.Date > to.Date) return;
            res.Add(new Infraction { Start = s, End = e, Nature = nat, DureeMin = dur, Gravite = grav, Detail = det });
        }
    }
}
