/*
 * Turns a list of services into a pay statement for the analyzer's settings. Compute groups
 * services into overtime periods chosen by the settings mode and splits each period's effective
 * hours into two overtime bands. It then sums night, Sunday, holiday and May 1 minutes per service
 * and counts the allowance flags from FraisFor. These totals become display rows whose amounts add
 * up to Total; durations stay in minutes, while thresholds are in hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TachoCore;

/// <summary>
/// One display row: Montant feeds the total, and Minutes holds the raw duration, left at 0 on
/// per-day and expense rows.
/// </summary>
public class PayLine { public string Ligne = ""; public string Quantite = ""; public string Taux = ""; public decimal Montant; public string Color = "white"; public double Minutes; }
public class PayResult
{
    public List<PayLine> Lines = new();
    public decimal Total;
    /// <summary>
    /// Durations are minutes; the integer fields below count services, not meals.
    /// </summary>
    public double Effectif, Hs1, Hs2, Nuit, Dimanche, Ferie, PremierMai;
    public int CasseCroute, PetitDej, RepasUnique, RepasUniqueNuit, RepasMidi, RepasSoir, Gd1, Gd2;
    public decimal FraisReels;
}
public static class PayCalc
{
    /// <summary>
    /// Period key for overtime grouping: the week start date, a pair of ISO weeks within one ISO
    /// year, or the calendar month. ISO week 5 of 2024 gives 2024*100 + (5+1)/2 = 202403, the same
    /// key as week 6.
    /// </summary>
    static string Key(Settings s, DateTime d) => s.Mode switch
    { OvertimeMode.Semaine => Analyzer.WeekStart(d).ToString("yyyyMMdd"),
      OvertimeMode.Quatorzaine => (System.Globalization.ISOWeek.GetYear(d) * 100 + (System.Globalization.ISOWeek.GetWeekOfYear(d) + 1) / 2).ToString(),
      _ => d.ToString("yyyyMM") };
    public static PayResult Compute(Analyzer a, List<Service> svs)
    {
        var s = a.S; var r = new PayResult();
        var (th1, th2, th3) = s.Thresholds();
        foreach (var grp in svs.GroupBy(x => Key(s, x.Date)))
        {
            // Converts minutes to hours so they compare with the hour thresholds. With th1 35, th2
            // 43, th3 48 and 45 h worked, Hs1 gets 8 h (480 min) and Hs2 gets 2 h (120 min); hours
            // above th3 go into neither band.
            double wd = grp.Sum(x => x.Effectif) / 60.0;
            r.Hs1 += Math.Clamp(wd - th1, 0, th2 - th1) * 60;
            r.Hs2 += Math.Clamp(wd - th2, 0, th3 - th2) * 60;
        }
        foreach (var sv in svs)
        {
            r.Effectif += sv.Effectif; r.Nuit += sv.Nuit;
            r.Dimanche += WorkOn(sv, d => d.DayOfWeek == DayOfWeek.Sunday);
            // May 1 is left out here so it counts only in PremierMai. A holiday that falls on a
            // Sunday still counts in both Dimanche and Ferie.
            r.Ferie += WorkOn(sv, d => Holidays.IsHoliday(d) && !(d.Month == 5 && d.Day == 1));
            r.PremierMai += WorkOn(sv, d => d.Month == 5 && d.Day == 1);
            var f = a.FraisFor(sv);
            // Each flag adds one per service, so a service counts at most once for each allowance.
            if (f.CasseCroute) r.CasseCroute++;
            if (f.PetitDejeuner) r.PetitDej++;
            if (f.RepasUnique) r.RepasUnique++;
            if (f.RepasUniqueNuit) r.RepasUniqueNuit++;
            if (f.RepasMidi) r.RepasMidi++;
            if (f.RepasSoir) r.RepasSoir++;
            if (f.Decoucher1Repas) r.Gd1++;
            if (f.Decoucher2Repas) r.Gd2++;
            r.FraisReels += f.FraisReels + f.Carburant + f.Peage + f.Divers;
        }
        var rate = s.TauxHoraire;
        string Hh(double w) => Fmt.H(w * 60);
        // Pays the premium only: 480 min at a rate of 12.50 and 25 % gives 8 × 12.50 × 0.25 =
        // 25.00, rounded to cents.
        decimal Amt(double min, decimal pct) => Math.Round((decimal)(min / 60) * rate * pct / 100, 2);
        string Pct(decimal p) => Fmt.Eur(Math.Round(rate * p / 100, 2)).Replace(" €", "") + " €/h";
        string unit = s.Mode switch { OvertimeMode.Semaine => "/sem.", OvertimeMode.Quatorzaine => "/quat.", _ => "/mois" };
        r.Lines.Add(new PayLine { Ligne = $"Heures sup {s.MajHs1Pct:0.##} % ({Hh(th1)} à {Hh(th2)}{unit})", Quantite = Fmt.H(r.Hs1), Taux = $"+{s.MajHs1Pct:0.##} % ({Pct(s.MajHs1Pct)})", Montant = Amt(r.Hs1, s.MajHs1Pct), Minutes = r.Hs1 });
        r.Lines.Add(new PayLine { Ligne = $"Heures sup {s.MajHs2Pct:0.##} % ({Hh(th2)} à {Hh(th3)}{unit})", Quantite = Fmt.H(r.Hs2), Taux = $"+{s.MajHs2Pct:0.##} % ({Pct(s.MajHs2Pct)})", Montant = Amt(r.Hs2, s.MajHs2Pct), Minutes = r.Hs2 });
        // Pays every effective minute at the full rate, which is why the overtime rows above carry
        // only their surcharge.
        r.Lines.Add(new PayLine { Ligne = "Heures de base (travail effectif)", Quantite = Fmt.H(r.Effectif), Taux = Fmt.Eur(rate).Replace(" €", "") + " €/h", Montant = Math.Round((decimal)(r.Effectif / 60) * rate, 2), Minutes = r.Effectif });
        r.Lines.Add(new PayLine { Ligne = $"Majoration nuit {s.MajNuitPct:0.##} % ({s.NightStart.Replace(":00", "h")} à {s.NightEnd.Replace(":00", "h")})", Quantite = Fmt.H(r.Nuit), Taux = Pct(s.MajNuitPct), Montant = Amt(r.Nuit, s.MajNuitPct), Color = "blue", Minutes = r.Nuit });
        r.Lines.Add(new PayLine { Ligne = $"Heures du dimanche (+{s.MajDimanchePct:0.##} %{(s.MajDimanchePct == 0 ? ", taux à renseigner selon contrat/CCN" : "")})", Quantite = Fmt.H(r.Dimanche), Taux = Pct(s.MajDimanchePct), Montant = Amt(r.Dimanche, s.MajDimanchePct), Color = "blue", Minutes = r.Dimanche });
        r.Lines.Add(new PayLine { Ligne = $"Heures jours fériés (+{s.MajFeriePct:0.##} %{(s.MajFeriePct == 0 ? ", taux à renseigner selon contrat/CCN" : "")})", Quantite = Fmt.H(r.Ferie), Taux = Pct(s.MajFeriePct), Montant = Amt(r.Ferie, s.MajFeriePct), Color = "blue", Minutes = r.Ferie });
        r.Lines.Add(new PayLine { Ligne = $"Heures du 1er mai (+{s.Maj1erMaiPct:0.##} %, art. L3133-6)", Quantite = Fmt.H(r.PremierMai), Taux = Pct(s.Maj1erMaiPct), Montant = Amt(r.PremierMai, s.Maj1erMaiPct), Color = "blue", Minutes = r.PremierMai });
        // Rows in the default yellow colour are added even at zero days, other colours only when n
        // is positive. Counts of 0 or 1 read "jour".
        void PerDay(string l, int n, decimal t, string col = "yellow")
        { if (n > 0 || col == "yellow") r.Lines.Add(new PayLine { Ligne = l, Quantite = $"{n} jour{(n > 1 ? "s" : "")}", Taux = Fmt.Eur(t) + "/jour", Montant = n * t, Color = col }); }
        PerDay("Panier casse-croûte", r.CasseCroute, s.CasseCroute);
        PerDay("Panier petit-déjeuner (indemnité spéciale)", r.PetitDej, s.PetitDejeuner);
        if (r.RepasUnique > 0) PerDay("Repas unique", r.RepasUnique, s.RepasUnique, "yellow2");
        if (r.RepasUniqueNuit > 0) PerDay("Repas unique de nuit", r.RepasUniqueNuit, s.RepasUniqueNuit, "yellow2");
        if (r.RepasMidi + r.RepasSoir > 0) PerDay("Repas (midi / soir)", r.RepasMidi + r.RepasSoir, s.Repas, "yellow2");
        if (r.Gd1 > 0) PerDay("Grand déplacement 1 repas + 1 découcher", r.Gd1, s.GrandDeplacement1Repas, "red");
        if (r.Gd2 > 0) PerDay("Grand déplacement 2 repas + 1 découcher", r.Gd2, s.GrandDeplacement2Repas, "red");
        // Keeps a zero placeholder row when no overnight stay was counted.
        if (r.Gd1 + r.Gd2 == 0) r.Lines.Add(new PayLine { Ligne = "Découcher / grand déplacement", Quantite = "0", Taux = "—", Montant = 0, Color = "red" });
        if (r.FraisReels > 0) r.Lines.Add(new PayLine { Ligne = "Frais réels (carburant, péage, divers)", Quantite = "", Taux = "", Montant = r.FraisReels, Color = "red" });
        r.Total = r.Lines.Sum(x => x.Montant);
        return r;
    }
    /// <summary>
    /// Counts minutes of driving, work and availability segments that fall on days accepted by
    /// pred, clipping each segment to every calendar day it spans. A segment from Saturday 22:00 to
    /// Sunday 03:00 yields 180 minutes for a Sunday test. Other activities are not counted.
    /// </summary>
    static double WorkOn(Service sv, Func<DateTime, bool> pred)
    {
        double m = 0;
        foreach (var seg in sv.Segs.Where(x => x.Act is Act.Conduite or Act.Travail or Act.Dispo))
            for (var dd = seg.Start.Date; dd < seg.End; dd = dd.AddDays(1))
                if (pred(dd)) { var a = seg.Start > dd ? seg.Start : dd; var b = seg.End < dd.AddDays(1) ? seg.End : dd.AddDays(1); if (b > a) m += (b - a).TotalMinutes; }
        return m;
    }
}
