/*
 * Turns a downloaded card byte stream back into a DriverCardData. SplitBlocks cuts the stream into
 * records of id, type and length-prefixed data. Parse then picks, for each file id, the block of
 * the detected generation and decodes identification, licence, last download, vehicles, places,
 * events, faults, special conditions and last control at fixed offsets. Activities go to
 * ParseActivity, which walks a ring buffer of daily records. Short or unexpected content is mostly
 * skipped or reported in Warnings; an exception is thrown when no identification block exists.
 */
using System.Text;

namespace TachoCore;

/// <summary>
/// Lecture des téléchargements de carte conducteur (.DDD) et analyse des fichiers
/// de carte (EF), Gen1 et Gen2.
/// </summary>
public static class DddParser
{
    // Fichiers d'une carte conducteur
    public const ushort EF_ICC = 0x0002, EF_IC = 0x0005, EF_APP = 0x0501,
        EF_EVENTS = 0x0502, EF_FAULTS = 0x0503, EF_ACTIVITY = 0x0504, EF_VEHICLES = 0x0505,
        EF_PLACES = 0x0506, EF_CURRENT = 0x0507, EF_CONTROL = 0x0508, EF_DOWNLOAD = 0x050E,
        EF_IDENT = 0x0520, EF_LICENCE = 0x0521, EF_SPECIFIC = 0x0522, EF_VU_USED = 0x0523,
        EF_GNSS = 0x0524, EF_APP_V2 = 0x0525, EF_CERT = 0xC100, EF_SIGN_CERT = 0xC101, EF_CA_CERT = 0xC108, EF_LINK_CERT = 0xC109;

    /// <summary>
    /// SourceFile is set only after a successful parse; read and parse exceptions propagate to the
    /// caller.
    /// </summary>
    public static DriverCardData ParseFile(string path)
    {
        var d = Parse(File.ReadAllBytes(path));
        d.SourceFile = path;
        return d;
    }

    /// <summary>Découpe le fichier en enregistrements ; certains fichiers (lecture octet par octet) ont un octet en trop.</summary>
    public static List<RawBlock> SplitBlocks(byte[] b, List<string>? warn)
    {
        // Each record is a 5-byte header followed by its data: 2-byte id, type byte and 2-byte
        // length, all big-endian. E.g. 05 20 00 00 8F starts a 143-byte type 0 identification
        // block. A type above 3 or a length running past the end stops with a warning but keeps
        // the earlier blocks. Trailing bytes shorter than a header are dropped silently.
        var all = new List<RawBlock>();
        int i = 0;
        while (i + 5 <= b.Length)
        {
            ushort fid = (ushort)(b[i] << 8 | b[i + 1]);
            byte type = b[i + 2];
            int size = (b[i + 3] << 8) | b[i + 4];
            if (type > 3 || i + 5 + size > b.Length)
            {
                warn?.Add($"Bloc invalide à l'octet {i} (fichier tronqué ou format inconnu).");
                break;
            }
            all.Add(new RawBlock { Fid = fid, Type = type, Data = b.AsSpan(i + 5, size).ToArray() });
            i += 5 + size;
        }
        return all;
    }

    public static DriverCardData Parse(byte[] bytes)
    {
        var d = new DriverCardData();
        d.Blocks = SplitBlocks(bytes, d.Warnings);
        // Only an identification block of any type is required; every other file is optional.
        if (d.Blocks.Count == 0 || !d.Blocks.Any(x => x.Fid == EF_IDENT))
            throw new InvalidDataException("Ce fichier n'est pas un téléchargement de carte conducteur reconnu " +
                                           "(aucun bloc Identification 0x0520).");

        // A type 2 activity block marks a second-generation download, and an extra application
        // file then marks the second version.
        bool gen2 = d.Blocks.Any(x => x.Type == 2 && x.Fid == EF_ACTIVITY);
        d.Generation = gen2 ? (d.Blocks.Any(x => x.Fid == EF_APP_V2) ? "Gen2v2 (carte intelligente V2)" : "Gen2 (carte intelligente)") : "Gen1";
        int gen = gen2 ? 2 : 0;

        // Prefers the block whose type matches the generation, otherwise takes any data block of
        // type 0 or 2. Signature blocks (types 1 and 3) are never returned.
        RawBlock? Get(ushort fid) => d.Blocks.FirstOrDefault(x => x.Fid == fid && x.Type == gen)
            ?? d.Blocks.FirstOrDefault(x => x.Fid == fid && (x.Type == 0 || x.Type == 2));

        // Application identification → tailles d'enregistrement des fichiers d'activité
        int vehicleRecords = 0, placeRecords = 0;
        var app = Get(EF_APP)?.Data;
        // Record counts from the application file size the vehicle and place loops. The place
        // count is two bytes on the second generation and one byte otherwise. Both counts stay 0
        // if the file is missing or short.
        if (app != null && app.Length >= 10)
        {
            vehicleRecords = U16(app, 7);
            placeRecords = gen2 ? U16(app, 9) : app[9];
        }

        // Identification
        var id = Get(EF_IDENT)?.Data;
        // The 143-byte minimum covers the last field read, the 4-byte BCD birth date at 137. Names
        // are 36-byte strings and the dates are 4-byte times.
        if (id != null && id.Length >= 143)
        {
            d.IssuingNation = Codes.Nation(id[0]);
            d.CardNumber = Latin(id, 1, 16).Trim();
            d.IssuingAuthority = Name(id, 17);
            d.CardIssueDate = T(id, 53);
            d.CardValidityBegin = T(id, 57);
            d.CardExpiry = T(id, 61);
            d.Surname = Name(id, 65);
            d.FirstNames = Name(id, 101);
            d.BirthDate = BcdDate(id, 137);
        }

        var lic = Get(EF_LICENCE)?.Data;
        // The nation byte at 36 is followed by a 16-byte number, so 53 bytes are needed.
        if (lic != null && lic.Length >= 36 + 1 + 16)
        {
            d.LicenceNation = Codes.Nation(lic[36]);
            d.LicenceNumber = Latin(lic, 37, 16).Trim();
        }

        var dl = Get(EF_DOWNLOAD)?.Data;
        if (dl != null && dl.Length >= 4) d.LastDownload = T(dl, 0);

        // Activités
        var act = Get(EF_ACTIVITY)?.Data;
        if (act != null) d.Days = ParseActivity(act, d.Warnings);

        // Véhicules
        var veh = Get(EF_VEHICLES)?.Data;
        if (veh != null && veh.Length > 2)
        {
            // After a 2-byte header, the record size is inferred as (length − 2) / count and
            // accepted only if it is 31 or 48; otherwise the generation's default is used. E.g.
            // 6002 bytes with a count of 125 gives 48.
            int rec = vehicleRecords > 0 ? (veh.Length - 2) / Math.Max(1, vehicleRecords) : (gen2 ? 48 : 31);
            if (rec is not 31 and not 48) rec = gen2 ? 48 : 31;
            for (int p = 2; p + rec <= veh.Length; p += rec)
            {
                var v = new VehicleUse
                {
                    OdoBegin = U24(veh, p),
                    OdoEnd = U24(veh, p + 3),
                    FirstUse = T(veh, p + 6) ?? default,
                    LastUse = T(veh, p + 10) ?? default,
                    Nation = Codes.Nation(veh[p + 14]),
                    Registration = IntlString(veh, p + 15, 14),
                };
                // Only 48-byte records carry the 17-byte VIN at offset 31. Records without a
                // first-use time are dropped.
                if (rec == 48) v.Vin = Latin(veh, p + 31, 17).Trim();
                if (v.FirstUse != default) d.Vehicles.Add(v);
            }
            d.Vehicles.Sort((a, b) => a.FirstUse.CompareTo(b.FirstUse));
        }

        // Lieux
        var plc = Get(EF_PLACES)?.Data;
        if (plc != null && plc.Length > 2)
        {
            int start, rec;
            // On the second generation, records start after two bytes and are sized from the
            // count; a count of 0 or a result under 10 falls back to 21. E.g. 1122 bytes with a
            // count of 56 gives 20. The first generation uses one header byte and fixed 10-byte
            // records.
            if (gen2) { start = 2; rec = placeRecords > 0 ? (plc.Length - 2) / placeRecords : 21; if (rec < 10) rec = 21; }
            else { start = 1; rec = 10; }
            for (int p = start; p + rec <= plc.Length; p += rec)
            {
                // Slots whose time is zero or all ones are empty and are skipped. Each entry reads
                // only the first 10 bytes of its record.
                var dt = T(plc, p);
                if (dt == null) continue;
                d.Places.Add(new PlaceRec
                {
                    TimeUtc = dt.Value,
                    EntryType = plc[p + 4],
                    Country = Codes.Nation(plc[p + 5]),
                    Region = plc[p + 6],
                    Odometer = U24(plc, p + 7),
                });
            }
            d.Places.Sort((a, b) => a.TimeUtc.CompareTo(b.TimeUtc));
        }

        // Incidents et défauts
        foreach (var (fid, isFault) in new[] { (EF_EVENTS, false), (EF_FAULTS, true) })
        {
            var blk = Get(fid)?.Data;
            if (blk == null) continue;
            // Events and faults share a 24-byte layout: type, begin, end, nation, then a 14-byte
            // registration. Slots with type 0 or no begin time are skipped, and a missing end
            // takes the begin time.
            for (int p = 0; p + 24 <= blk.Length; p += 24)
            {
                var begin = T(blk, p + 1);
                if (begin == null || blk[p] == 0) continue;
                var e = new EventRec
                {
                    Type = blk[p],
                    BeginUtc = begin.Value,
                    EndUtc = T(blk, p + 5) ?? begin.Value,
                    Nation = Codes.Nation(blk[p + 9]),
                    Registration = IntlString(blk, p + 10, 14),
                    IsFault = isFault,
                };
                (isFault ? d.Faults : d.Events).Add(e);
            }
        }
        d.Events.Sort((a, b) => a.BeginUtc.CompareTo(b.BeginUtc));
        d.Faults.Sort((a, b) => a.BeginUtc.CompareTo(b.BeginUtc));

        // Conditions spéciales
        var spe = Get(EF_SPECIFIC)?.Data;
        if (spe != null)
        {
            // 2 octets d'en-tête au début selon la taille du fichier
            int pos = (spe.Length % 5 == 2) ? 2 : 0;
            for (int p = pos; p + 5 <= spe.Length; p += 5)
            {
                var t = T(spe, p);
                if (t == null || spe[p + 4] == 0) continue;
                d.Conditions.Add(new SpecialCondition { TimeUtc = t.Value, Type = spe[p + 4] });
            }
            d.Conditions.Sort((a, b) => a.TimeUtc.CompareTo(b.TimeUtc));
        }

        // Dernier contrôle
        var ctl = Get(EF_CONTROL)?.Data;
        // A type byte of 0 means no control is stored. The card number at 7 and the registration
        // ending at 37 both fit in the 38 checked bytes.
        if (ctl != null && ctl.Length >= 38 && ctl[0] != 0)
        {
            d.LastControl = new ControlActivity
            {
                Type = ctl[0],
                TimeUtc = T(ctl, 1) ?? default,
                CardNumber = Latin(ctl, 7, 16).Trim(),
                Registration = IntlString(ctl, 24, 14),
            };
        }
        return d;
    }

    /// <summary>
    /// Décode EF_Activities. Chaque enregistrement est une série de changements d'activité
    /// sur une journée ; il peut être cyclique et recouvert (les plus anciens sont alors
    /// effacés), d'où un tri par date et une dédoublonnage.
    /// </summary>
    public static List<DailyRecord> ParseActivity(byte[] a, List<string>? warn)
    {
        var days = new List<DailyRecord>();
        // The first four bytes are the oldest and newest record offsets. The rest is a ring buffer
        // that At indexes modulo n, so a record may wrap past the end.
        if (a.Length < 16) return days;
        int oldest = U16(a, 0), newest = U16(a, 2);
        var buf = a.AsSpan(4).ToArray();
        int n = buf.Length;
        byte At(int i) => buf[((i % n) + n) % n];
        int R16(int i) => At(i) << 8 | At(i + 1);

        if (n == 0 || newest >= n || oldest >= n)
        {
            warn?.Add("Pointeurs d'activité invalides.");
            return days;
        }

        // Parcours depuis le plus récent en remontant les pointeurs "précédent" (cas cyclique).
        int p = newest, guard = 0;
        // The walk starts at the newest record and moves backwards. seen stops on a revisited
        // offset and guard stops after 3000 steps, so looping pointers end the walk.
        var seen = new HashSet<int>();
        while (guard++ < 3000 && seen.Add(p))
        {
            int prev = R16(p);
            int len = R16(p + 2);
            // The 12-byte header holds the distance back to the previous record, the record's own
            // length, a 4-byte date, a 2-byte BCD presence counter and a 2-byte distance. A length
            // outside 12..n ends the walk, with a warning unless it is 0.
            if (len < 12 || len > n)
            {
                if (len != 0 && warn != null) warn.Add($"Enregistrement d'activité invalide (longueur {len}).");
                break;
            }
            uint bdate = (uint)At(p + 4) << 24 | (uint)At(p + 5) << 16 | (uint)At(p + 6) << 8 | At(p + 7);
            var day = new DailyRecord
            {
                DateUtc = DateTime.UnixEpoch.AddSeconds(bdate),
                PresenceCounter = Bcd(At(p + 8)) * 100 + Bcd(At(p + 9)),
                DistanceKm = R16(p + 10),
            };
            // Each 2-byte change packs slot (bit 15), crew (bit 14), card not inserted (bit 13),
            // activity (bits 12–11) and minute of day (bits 10–0). E.g. 0x1978 gives activity 3 at
            // minute 376, 06:16; minutes of 1440 or more are skipped.
            for (int q = p + 12; q + 1 < p + len; q += 2)
            {
                int v = R16(q);
                var minute = v & 0b0000011111111111;
                if (minute >= 1440) continue;
                day.Changes.Add(new ActivityChange(day.DateUtc.AddMinutes(minute),
                    Activity: (Act)((v >> 11) & 0b11),
                    Slot2: (v & 0b1000000000000000) != 0,
                    Crew: (v & 0b0100000000000000) != 0,
                    CardNotInserted: (v & 0b0010000000000000) != 0));
            }
            // A day with date 0 is not kept, but the walk still continues past it.
            if (bdate > 0) days.Add(day);
            if (p == oldest || prev == 0) break; // cyclique terminé / pointeurs invalides
            // Stepping back subtracts prev modulo n; e.g. at offset 10 with prev 30 and n 100, the
            // next record is at 80.
            p = (((p - prev) % n) + n) % n;
        }
        // Sorting by date undoes the newest-first order of the walk.
        days.Sort((x, y) => x.DateUtc.CompareTo(y.DateUtc));
        return days;
    }

    // --- outils binaires ---------------------------------------------------

    public static int U16(byte[] b, int o) => b[o] << 8 | b[o + 1];
    /// <summary>
    /// Unsigned 24-bit big-endian read used for odometers; e.g. 01 86 A0 gives 100000.
    /// </summary>
    public static int U24(byte[] b, int o) => b[o] << 16 | b[o + 1] << 8 | b[o + 2];

    /// <summary>
    /// Reads 4 big-endian bytes as seconds since the Unix epoch. 0 and all ones mean unset and give
    /// null.
    /// </summary>
    public static DateTime? T(byte[] b, int o)
    {
        uint s = (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
        return s == 0 || s == 0xFFFFFFFF ? null : DateTime.UnixEpoch.AddSeconds(s);
    }

    /// <summary>
    /// One packed BCD byte to its two-digit value; e.g. 0x47 gives 47.
    /// </summary>
    private static int Bcd(byte x) => (x >> 4) * 10 + (x & 0xF);

    /// <summary>
    /// Reads century, year, month and day as BCD bytes. Invalid values, such as month 0, make the
    /// constructor throw, and the catch turns that into null.
    /// </summary>
    private static DateTime? BcdDate(byte[] b, int o)
    {
        try { return new DateTime(Bcd(b[o]) * 100 + Bcd(b[o + 1]), Bcd(b[o + 2]), Bcd(b[o + 3])); }
        catch { return null; }
    }

    /// <summary>
    /// NULs become spaces so that the callers' Trim also strips NUL padding.
    /// </summary>
    private static string Latin(byte[] b, int o, int len) => Encoding.Latin1.GetString(b, o, len).Replace('\0', ' ');
    /// <summary>
    /// Name reads a 36-byte string. IntlString skips the leading code-page byte without using it,
    /// decodes the remaining bytes as Latin-1, and trims spaces and the ÿ that 0xFF padding decodes
    /// to.
    /// </summary>
    private static string Name(byte[] b, int o) => IntlString(b, o, 36);

    // Chaîne précédée d'un octet de code de caractère, paddée de 0xFF
    private static string IntlString(byte[] b, int o, int lenWithCp)
        => Latin(b, o + 1, lenWithCp - 1).Trim().Trim('ÿ').Trim();
}
