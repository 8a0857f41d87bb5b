/*
 * Adds up the daily expense entries of a period into a count and an amount for each allowance,
 * plus the summed real expenses, and then writes them out as one summary line. Of fills the totals
 * by walking Colonnes, reading the matching boolean FraisJour property by reflection and pricing
 * it with Taux. Resume reads back the dictionaries that Of filled, so it needs a key in Nombre for
 * every Colonnes entry.
 */
using System.Linq;

namespace TachoCore;

public class FraisTotaux
{
    /// <summary>Nombre et montant par indemnité (clé nom propriété FraisJour).</summary>
    public Dictionary<string, int> Nombre = new();
    public Dictionary<string, decimal> Montant = new();
    /// <summary>Dépenses réelles (carburant/péage/divers) saisies.</summary>
    public decimal FraisReels, Carburant, Peage, Divers;
    public decimal TotalIndemnites => Montant.Values.Sum();

    /// <summary>Indemnités (propriété FraisJour, libellé).</summary>
    public static readonly (string Prop, string Libelle)[] Colonnes =
    {
        ("RepasUnique", "repas unique"), ("RepasUniqueNuit", "repas unique de nuit"),
        ("CasseCroute", "casse-croûte"), ("PetitDejeuner", "petit-déj."),
        ("RepasMidi", "repas midi"), ("RepasSoir", "repas soir"),
        ("Decoucher1Repas", "découcher 1 repas"), ("Decoucher2Repas", "découcher 2 repas"),
    };

    /// <summary>Taux de chaque indemnité selon les paramètres.</summary>
    public static decimal Taux(Settings s, string prop) => prop switch
    {
        "RepasUnique" => s.RepasUnique,
        "RepasUniqueNuit" => s.RepasUniqueNuit,
        "CasseCroute" => s.CasseCroute,
        "PetitDejeuner" => s.PetitDejeuner,
        "RepasMidi" or "RepasSoir" => s.Repas,
        "Decoucher1Repas" => s.GrandDeplacement1Repas,
        "Decoucher2Repas" => s.GrandDeplacement2Repas,
        _ => 0,
    };

    public static FraisTotaux Of(IEnumerable<FraisJour> jours, Settings s)
    {
        var t = new FraisTotaux();
        // The sequence is materialised once because it is enumerated once per column and four more
        // times for the expense sums.
        var list = jours.ToList();
        foreach (var (prop, _) in Colonnes)
        {
            // The null-forgiving operator and the bool cast below rely on every Colonnes name
            // being a public bool property of FraisJour.
            var pi = typeof(FraisJour).GetProperty(prop)!;
            int n = list.Count(j => (bool)pi.GetValue(j)!);
            t.Nombre[prop] = n;
            // RepasMidi and RepasSoir share the Repas rate; three days with RepasMidi at the
            // default 16.36 give Nombre 3 and Montant 49.08.
            t.Montant[prop] = n * Taux(s, prop);
        }

        // FraisReels is summed on its own, apart from Carburant, Peage and Divers, and Resume adds
        // all four together.
        t.FraisReels = list.Sum(j => j.FraisReels);
        t.Carburant = list.Sum(j => j.Carburant);
        t.Peage = list.Sum(j => j.Peage);
        t.Divers = list.Sum(j => j.Divers);
        return t;
    }

    /// <summary>Ligne de résumé de la période.</summary>
    public string Resume()
    {
        // Only allowances counted at least once are listed, in Colonnes order; with none, "aucune
        // indemnité" is shown but the grand total still follows.
        var parts = Colonnes.Where(c => Nombre[c.Prop] > 0)
            .Select(c => $"{Nombre[c.Prop]} {c.Libelle} ({Fmt.Eur(Montant[c.Prop])})").ToList();
        var txt = "Total période : " + (parts.Count > 0 ? string.Join(" · ", parts) : "aucune indemnité")
            + " · TOTAL INDEMNITÉS " + Fmt.Eur(TotalIndemnites);
        // A total of zero or less leaves the expenses part out of the line.
        decimal dep = FraisReels + Carburant + Peage + Divers;
        if (dep > 0) txt += " · dépenses saisies " + Fmt.Eur(dep);
        return txt;
    }
}
