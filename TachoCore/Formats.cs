/*
 * Formatting helpers and French public holidays, plus a check of a pay slip against computed
 * figures. Compare works out the slip month's services and those of the month before. Hours are
 * compared with a tolerance and counts must reach the computed value. When primes are shifted,
 * night hours and allowance counts are checked against the previous month.
 */
using System.Globalization;

namespace TachoCore;

public static class Fmt
{
    public static readonly CultureInfo Fr = new("fr-FR");
    /// <summary>
    /// Rounds to whole minutes first, e.g. 125.6 becomes 126 and gives "2h06".
    /// </summary>
    public static string H(double minutes) { int m = (int)Math.Round(minutes); return $"{m / 60}h{m % 60:00}"; }
    public static string HH(DateTime t) => t.ToString("HH'h'mm");
    /// <summary>
    /// Narrow and plain no-break spaces used as the fr-FR group separator are replaced by ordinary
    /// spaces.
    /// </summary>
    public static string Eur(decimal v) => v.ToString("#,##0.00", Fr).Replace('\u202F', ' ').Replace('\u00A0', ' ') + " €";
}

public static class Holidays
{
    /// <summary>
    /// Computes Gregorian Easter Sunday with integer arithmetic only; Easter Monday, Ascension and
    /// Whit Monday are derived from it.
    /// </summary>
    public static DateTime Easter(int y)
    {
        int a = y % 19, b = y / 100, c = y % 100, d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        int mo = (h + l - 7 * m + 114) / 31, da = ((h + l - 7 * m + 114) % 31) + 1;
        return new DateTime(y, mo, da);
    }
    /// <summary>
    /// Builds the dictionary on each call; Ascension is Easter plus 39 days, Whit Monday plus 50.
    /// When Ascension falls on 1 or 8 May, the day is kept once, under the name "Ascension".
    /// </summary>
    public static Dictionary<DateTime, string> Of(int y)
    {
        var e = Easter(y);
        return new()
        {
            [new DateTime(y,1,1)] = "Jour de l'an", [e.AddDays(1)] = "Lundi de Pâques", [new DateTime(y,5,1)] = "1er mai",
            [new DateTime(y,5,8)] = "8 mai 1945", [e.AddDays(39)] = "Ascension", [e.AddDays(50)] = "Lundi de Pentecôte",
            [new DateTime(y,7,14)] = "Fête nationale", [new DateTime(y,8,15)] = "Assomption", [new DateTime(y,11,1)] = "Toussaint",
            [new DateTime(y,11,11)] = "Armistice", [new DateTime(y,12,25)] = "Noël"
        };
    }
    /// <summary>
    /// Both lookups rebuild the year's table on each call, so Close calls this once for each day a
    /// segment covers.
    /// </summary>
    public static bool IsHoliday(DateTime d) => Of(d.Year).ContainsKey(d.Date);
    public static string? Name(DateTime d) => Of(d.Year).TryGetValue(d.Date, out var n) ? n : null;
}

public class Bulletin
{
    public string Mois { get; set; } = "";          // yyyy-MM
    public double HeuresBase { get; set; }
    public double Hs25 { get; set; }
    public double Hs50 { get; set; }
    public double HeuresNuit { get; set; }
    public int CasseCroute { get; set; }
    public int PetitDejeuner { get; set; }
    public int Decoucher { get; set; }
    public bool PrimesDecalees { get; set; } = true;
}

public class CompareLine { public string Ligne = ""; public string Calcule = "", Bulletin = "", Ecart = ""; public bool Ok; }

public static class BulletinCompare
{
    public static List<CompareLine> Compare(Analyzer a, Bulletin b)
    {
        // Mois must be exactly yyyy-MM or ParseExact throws; the month runs from its first to its
        // last day.
        var from = DateTime.ParseExact(b.Mois, "yyyy-MM", null);
        var services = a.ServicesIn(from, from.AddMonths(1).AddDays(-1));
        var res = PayCalc.Compute(a, services);
        var prev = from.AddMonths(-1);
        var prevServ = a.ServicesIn(prev, from.AddDays(-1));
        var r2 = PayCalc.Compute(a, prevServ);
        var primeRes = b.PrimesDecalees ? r2 : res;
        var res_ = new List<CompareLine>();
        // The gap is in hours, slip minus computed, and a line is Ok under 0.1 h (6 min); e.g. 600
        // min computed against 10.05 h gives "+0h03" and Ok.
        void ln(string l, double calcMin, double bulH) { double d = bulH - calcMin / 60; res_.Add(new CompareLine { Ligne = l, Calcule = Fmt.H(calcMin), Bulletin = Fmt.H(bulH * 60), Ecart = (d >= 0 ? "+" : "-") + Fmt.H(Math.Abs(d) * 60), Ok = Math.Abs(d) < 0.1 }); }
        // A count line is Ok when the slip shows at least the computed number.
        void lc(string l, int calc, int bul) => res_.Add(new CompareLine { Ligne = l, Calcule = calc.ToString(), Bulletin = bul.ToString(), Ecart = (bul - calc).ToString("+0;-0;0"), Ok = bul >= calc });
        ln("Heures travaillées (effectif)", res.Effectif, b.HeuresBase);
        ln("Heures sup 25 %", res.Hs1, b.Hs25);
        ln("Heures sup 50 %", res.Hs2, b.Hs50);
        ln("Heures de nuit" + (b.PrimesDecalees ? $" ({prev:MM/yyyy}, décalé)" : ""), primeRes.Nuit, b.HeuresNuit);
        lc("Paniers casse-croûte" + (b.PrimesDecalees ? $" ({prev:MM/yyyy})" : ""), primeRes.CasseCroute, b.CasseCroute);
        lc("Paniers petit-déjeuner" + (b.PrimesDecalees ? $" ({prev:MM/yyyy})" : ""), primeRes.PetitDej, b.PetitDejeuner);
        lc("Découchers" + (b.PrimesDecalees ? $" ({prev:MM/yyyy})" : ""), primeRes.Gd1 + primeRes.Gd2, b.Decoucher);
        return res_;
    }
}
