/*
 * Holds the persisted user data: settings for pay rates, overtime thresholds, allowance rates, the
 * night window, theme and time zone, plus manual activity entries, day absence codes, daily
 * expenses and pay slips, all gathered in UserStore. UserStore is read and written as one indented
 * JSON file, and a shared options instance stores enums by name. Settings also derives values at
 * run time: the parsed night bounds, the thresholds for the chosen overtime mode, and a time zone
 * found through fallbacks.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TachoCore;

/// <summary>Paramètres de l'application.</summary>
public class Settings
{
    public decimal TauxHoraire { get; set; }
    public decimal MajNuitPct { get; set; }
    public decimal MajDimanchePct { get; set; }
    public decimal MajFeriePct { get; set; }
    public string NightStart { get; set; } = "21:00";
    public string NightEnd { get; set; } = "06:00";
    public SplitMode Decoupage { get; set; } = SplitMode.AuVoyage;
    /// <summary>
    /// Mode picks which trio Thresholds returns; any value other than Semaine or Quatorzaine, Mois
    /// included, gets the monthly thresholds.
    /// </summary>
    public OvertimeMode Mode { get; set; } = OvertimeMode.Mois;
    // seuils des 3 modes (défaut mensualisation 35h : 151,67/186,33/216)
    public double Hs1Semaine { get; set; } = 35;
    public double Hs2Semaine { get; set; } = 43;
    public double MaxSemaine { get; set; } = 56;
    public double Hs1Quatorzaine { get; set; } = 70;
    public double Hs2Quatorzaine { get; set; } = 86;
    public double MaxQuatorzaine { get; set; } = 100;
    /// <summary>
    /// The monthly defaults follow from the weekly ones over an average month, for example 35 h ×
    /// 52 / 12 = 151.67.
    /// </summary>
    public double Hs1Mois { get; set; } = 151.67;
    public double Hs2Mois { get; set; } = 186.33;
    public double MaxMois { get; set; } = 216;
    public decimal MajHs1Pct { get; set; } = 25;
    public decimal MajHs2Pct { get; set; } = 50;
    public decimal Maj1erMaiPct { get; set; } = 100;
    public Theme Theme { get; set; } = Theme.DouxClair;
    public bool RaccourciCree { get; set; }
    public TypeContrat Contrat { get; set; }
    public bool PremierDemarrageFait { get; set; }
    public decimal CasseCroute { get; set; } = 8.87m;
    public decimal PetitDejeuner { get; set; } = 4.42m;
    public decimal GrandDeplacement1Repas { get; set; } = 52.31m;
    public decimal GrandDeplacement2Repas { get; set; } = 68.67m;
    public decimal Repas { get; set; } = 16.36m;
    public decimal RepasUnique { get; set; } = 10.07m;
    public decimal RepasUniqueNuit { get; set; } = 9.81m;
    /// <summary>
    /// Stored in minutes, so the default 7 * 60 is 420, meaning seven hours.
    /// </summary>
    public int ReposSeparationMinutes { get; set; } = 7 * 60;
    public bool PaniersAuto { get; set; } = true;
    public bool DecoucherAuto { get; set; } = true;
    public bool VueNuit { get; set; } = true;
    public bool DecoucherDeuxRepas { get; set; } = true;
    public double DecoucherReposMaxH { get; set; } = 13;
    public string DecoucherFinApres { get; set; } = "09:00";
    public double DecoucherAmplitudeH { get; set; } = 13;
    public string LieuDomicile { get; set; } = "";
    public string FuseauHoraire { get; set; } = "Europe/Paris"; // fuseau horaire du chronotachygraphe

    /// <summary>
    /// JsonIgnore keeps the derived TimeSpan values out of the file, so only the text forms are
    /// saved; TimeSpan.Parse runs on every read and throws on text it cannot parse, for example
    /// when NightStart "21:00" becomes 21 hours.
    /// </summary>
    [JsonIgnore]
    public TimeSpan NightStartTs => TimeSpan.Parse(NightStart);
    [JsonIgnore]
    public TimeSpan NightEndTs => TimeSpan.Parse(NightEnd);
    public string NomConducteur { get; set; } = "";
    /// <summary>Dossier d'archivage des PDF.</summary>
    public string DossierArchives { get; set; } = "";
    /// <summary>(premier seuil, second seuil, plafond) pour le mode choisi.</summary>
    public (double hs1, double hs2, double max) Thresholds() => Mode switch
    {
        OvertimeMode.Semaine => (Hs1Semaine, Hs2Semaine, MaxSemaine),
        OvertimeMode.Quatorzaine => (Hs1Quatorzaine, Hs2Quatorzaine, MaxQuatorzaine),
        _ => (Hs1Mois, Hs2Mois, MaxMois),
    };

    /// <summary>
    /// Tries the configured id, then the IANA id "Europe/Paris", then the Windows id "Romance
    /// Standard Time", and ignores any lookup failure, so an empty or mistyped FuseauHoraire falls
    /// through to the machine's local zone instead of throwing.
    /// </summary>
    public TimeZoneInfo Tz()
    {
        foreach (var id in new[] { FuseauHoraire, "Europe/Paris", "Romance Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { }
        }

        return TimeZoneInfo.Local;
    }
}

/// <summary>Saisie manuelle d'une activité.</summary>
public class ManualSegment
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public Act Activite { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>Codes d'absence (AM, AT, CO, CP, FO, JF, RC).</summary>
public class DayCode
{
    public DateTime Date { get; set; }
    public string Code { get; set; } = "";
}

/// <summary>Indemnités et dépenses d'une journée.</summary>
public class FraisJour
{
    public DateTime Date { get; set; }
    public bool RepasUnique { get; set; }
    public bool RepasUniqueNuit { get; set; }
    public bool CasseCroute { get; set; }
    public bool PetitDejeuner { get; set; }
    public bool RepasMidi { get; set; }
    public bool RepasSoir { get; set; }
    public bool Decoucher1Repas { get; set; }
    public bool Decoucher2Repas { get; set; }
    public decimal FraisReels { get; set; }
    public decimal Carburant { get; set; }
    public decimal Peage { get; set; }
    public decimal Divers { get; set; }
    public string Note { get; set; } = "";
}

public class UserStore
{
    /// <summary>
    /// When the JSON has no Parametres property, this initialiser stays and the Settings defaults
    /// apply.
    /// </summary>
    public Settings Parametres { get; set; } = new();
    // les enums sont sérialisés par nom
    private static readonly JsonSerializerOptions Opt = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public List<ManualSegment> ActivitesManuelles { get; set; } = new();
    /// <summary>
    /// DayCode.Code is plain text, and Load does not check it against the DayCodes list.
    /// </summary>
    public List<DayCode> CodesJournee { get; set; } = new();
    public List<FraisJour> Frais { get; set; } = new();
    /// <summary>Chemins archivés.</summary>
    public List<string> Archives { get; set; } = new();
    /// <summary>Bulletins de salaire.</summary>
    public List<Bulletin> Bulletins { get; set; } = new();

    /// <summary>Codes d'absence et leurs libellés.</summary>
    public static readonly (string Code, string Libelle)[] DayCodes =
    {
        ("AM", "Arrêt maladie"), ("AT", "Accident du travail"), ("CO", "Congé exceptionnel"),
        ("CP", "Congés payés"), ("FO", "Formation"), ("JF", "Jour férié"), ("RC", "Repos compensateur"),
    };

    /// <summary>
    /// The FileNotFoundException catch covers the file vanishing between the Exists check and the
    /// read; a file holding the JSON literal null also yields an empty store.
    /// </summary>
    public static UserStore Load(string path)
    {
        try
        {
            // Only a missing file yields an empty store; an unreadable or malformed one throws, so
            // the caller reports it and no later Save overwrites it.
            if (File.Exists(path)) return JsonSerializer.Deserialize<UserStore>(File.ReadAllText(path), Opt) ?? new();
        }
        catch (FileNotFoundException) { }

        return new();
    }

    public void Save(string path)
    {
        // The path must include a directory part, which is created if absent; WriteAllText then
        // replaces the whole file with the current state.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Opt));
    }
}
