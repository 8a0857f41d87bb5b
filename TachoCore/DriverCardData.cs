/*
 * Plain data model filled from a driver card download: holder and card details, daily activity
 * changes, vehicle uses, places, events, faults, special conditions, the last control and raw file
 * blocks, plus warnings and the source file name. Its computed properties only derive distances,
 * labels and the full name from the stored fields.
 */
namespace TachoCore;

/// <summary>Changement d'activité lu sur la carte. TimeUtc est l'heure UTC.</summary>
public record ActivityChange(DateTime TimeUtc, Act Activity, bool Slot2, bool Crew, bool CardNotInserted);

/// <summary>Une journée d'enregistrements de la carte conducteur.</summary>
public class DailyRecord
{
    public DateTime DateUtc;                   // 00:00 UTC du jour
    public int PresenceCounter;
    public int DistanceKm;                     // km parcourus ce jour
    public List<ActivityChange> Changes = new();
}

public class VehicleUse
{
    /// <summary>
    /// Km is clamped to zero when the end odometer is below the start, e.g. 1200 then 1100 gives 0
    /// rather than -100.
    /// </summary>
    public int OdoBegin, OdoEnd; public int Km => OdoEnd < OdoBegin ? 0 : OdoEnd - OdoBegin;
    public DateTime FirstUse, LastUse;
    public string Nation = "", Registration = "", Vin = "";
}

public class PlaceRec
{
    public DateTime TimeUtc;
    public int EntryType;                       // 0..5
    public int Region, Odometer;
    public string Country = "";
    /// <summary>
    /// Entry types outside 0 to 5 show as "?".
    /// </summary>
    public string EntryLabel => EntryType switch { 0 => "Début", 1 => "Fin", 2 => "Début (manuel)", 3 => "Fin (manuel)", 4 => "Début (entreprise)", 5 => "Fin (entreprise)", _ => "?" };
}

public class EventRec
{
    public int Type;
    public DateTime BeginUtc, EndUtc;
    public bool IsFault;
    public string Nation = "", Registration = "";
    /// <summary>
    /// The label is looked up through Codes.EventLabel from the numeric type.
    /// </summary>
    public string Label => Codes.EventLabel(Type);
}

public class SpecialCondition
{
    public DateTime TimeUtc;
    public int Type;
    public string Label => Codes.ConditionLabel(Type);
}

/// <summary>Dernière activité de contrôle enregistrée sur la carte.</summary>
public class ControlActivity
{
    public int Type;
    public DateTime TimeUtc;
    public string CardNumber = "", Registration = "";
}

/// <summary>Un fichier (FID) brut de l'archive.</summary>
public class RawBlock
{
    public ushort Fid;
    public byte Type;
    public byte[] Data = Array.Empty<byte>();
}

public class DriverCardData
{
    /// <summary>
    /// Generation stays "Gen1" unless something sets it.
    /// </summary>
    public string Generation = "Gen1";
    public string Surname = "", FirstNames = "", CardNumber = "", IssuingNation = "", IssuingAuthority = "";
    public DateTime? BirthDate, CardIssueDate, CardValidityBegin, CardExpiry, LastDownload;
    public string LicenceNumber = "", LicenceNation = "";
    public List<DailyRecord> Days = new();
    public List<VehicleUse> Vehicles = new();
    public List<PlaceRec> Places = new();
    public List<EventRec> Events = new();
    public List<EventRec> Faults = new();
    public List<SpecialCondition> Conditions = new();
    public ControlActivity? LastControl;
    public List<RawBlock> Blocks = new();
    public List<string> Warnings = new();
    public string SourceFile = "";
    /// <summary>
    /// Trimmed so that an empty surname or empty first names leave no stray space; when both are
    /// empty it returns an empty string.
    /// </summary>
    public string FullName => (Surname + " " + FirstNames).Trim();
}
