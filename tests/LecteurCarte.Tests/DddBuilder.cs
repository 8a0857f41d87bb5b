/*
 * Builds a byte image of a card download for tests by filling public lists, then calling Build,
 * which appends every file as a block to one shared stream through Block. Block may follow each
 * data block with a fake 128-byte signature block. Activity, Evts and the helpers turn the lists
 * into fixed-width big-endian records. Because the stream is a field, a second Build call appends
 * a second full set of blocks after the first.
 */
using System.Text;
using TachoCore;

namespace LecteurCarte.Tests;

/// <summary>
/// Writes .DDD card downloads for the tests: blocks as CardReader.Download writes them (fid 2 bytes,
/// type, length 2 bytes, data), with the EF layouts that DddParser reads (Gen1).
/// </summary>
public class DddBuilder
{
    /// <summary>
    /// Shared output stream: Block appends to it and Build returns its contents.
    /// </summary>
    readonly MemoryStream o = new();
    public string Surname = "MARTIN", FirstNames = "Paul", CardNumber = "F000012345678900", Licence = "LIC123456";
    public DateTime Expiry = new(2030, 6, 30), Birth = new(1980, 4, 12);
    /// <summary>Activity changes in UTC: each one holds until the next.</summary>
    public List<(DateTime Utc, Act Act)> Changes = new();
    public List<(DateTime First, DateTime Last, int OdoBegin, int OdoEnd, string Reg)> Vehicles = new();
    public List<(DateTime Utc, int Type, int Nation, int Region, int Odo)> Places = new();
    public List<(int Type, DateTime Begin, DateTime End, string Reg)> Events = new(), Faults = new();
    public List<(DateTime Utc, int Type)> Conditions = new();
    public (int Type, DateTime Utc, string Card, string Reg)? Control;
    public bool Signatures = true, Crew, CardOut;

    /// <summary>
    /// Whole seconds since 1970-01-01, big-endian; the DateTime Kind is ignored, so values are
    /// taken as UTC.
    /// </summary>
    public static byte[] U32(DateTime t) { uint s = (uint)(t - new DateTime(1970, 1, 1)).TotalSeconds; return [(byte)(s >> 24), (byte)(s >> 16), (byte)(s >> 8), (byte)s]; }
    /// <summary>
    /// Pads with spaces or truncates to exactly len bytes, e.g. ("ICC", 24) gives "ICC" and 21
    /// spaces.
    /// </summary>
    static byte[] Latin(string s, int len) { var b = Enumerable.Repeat((byte)' ', len).ToArray(); Encoding.GetEncoding("ISO-8859-1").GetBytes(s).Take(len).ToArray().CopyTo(b, 0); return b; }
    /// <summary>
    /// Prefixes a code-page byte of 1, so the text takes len − 1 bytes.
    /// </summary>
    static byte[] Intl(string s, int len) => [1, .. Latin(s, len - 1)];
    static byte[] U24(int v) => [(byte)(v >> 16), (byte)(v >> 8), (byte)v];
    /// <summary>
    /// Two decimal digits packed in one byte, e.g. 19 gives 0x19; only 0 to 99 packs correctly.
    /// </summary>
    static byte Bcd(int v) => (byte)(v / 10 << 4 | v % 10);

    public DddBuilder Block(ushort fid, byte type, byte[] d)
    {
        // Header is fid (2 bytes), type, then data length (2 bytes), all big-endian.
        o.Write([(byte)(fid >> 8), (byte)fid, type, (byte)(d.Length >> 8), (byte)d.Length]);
        o.Write(d);
        // The added block has type 1, so it can't recurse; it is only added when fid is strictly
        // between 0x0500 and 0xC100.
        if (Signatures && type == 0 && fid > 0x0500 && fid < 0xC100) Block(fid, 1, Enumerable.Repeat((byte)(fid & 0xFF), 128).ToArray());
        return this;
    }

    /// <summary>EF_Driver_Activity_Data: one record a UTC day, the activity in force at 00:00 first.</summary>
    public static byte[] Activity(List<(DateTime Utc, Act Act)> changes, bool crew = false, bool cardOut = false)
    {
        var recs = new List<byte[]>();
        // Needs at least one change, because ch[0] is read before the loop test; Build only calls
        // this when Changes is non-empty.
        var ch = changes.OrderBy(c => c.Utc).ToList();
        for (var day = ch[0].Utc.Date; ch.Count > 0 && day <= ch[^1].Utc.Date; day = day.AddDays(1))
        {
            var inDay = ch.Where(c => c.Utc >= day && c.Utc < day.AddDays(1)).ToList();
            // Last change at or before 00:00; the default tuple, with Utc = MinValue, means none.
            var atMidnight = ch.LastOrDefault(c => c.Utc <= day);
            // Adds a 00:00 entry carrying the previous activity unless a change falls exactly at
            // midnight; the first day has none, so it starts at its first change.
            if (atMidnight.Utc != default && (inDay.Count == 0 || inDay[0].Utc != day)) inDay.Insert(0, (day, atMidnight.Act));
            // Header of 12 bytes plus 2 per entry, e.g. 5 entries give 22.
            int n = 12 + 2 * inDay.Count;
            // Previous record length, 0 for the first, then this record's length.
            var r = new List<byte> { (byte)(recs.LastOrDefault()?.Length >> 8 ?? 0), (byte)(recs.LastOrDefault()?.Length ?? 0), (byte)(n >> 8), (byte)n };
            // Day counter in BCD from the record index, e.g. index 123 gives 0x01 0x23, then a
            // fixed 100 in two bytes.
            r.AddRange(U32(day)); r.AddRange([Bcd(recs.Count / 100 % 100), Bcd(recs.Count % 100), 0, 100]);
            foreach (var c in inDay)
            {
                // Bit 14 is crew, bit 13 is card out, the activity starts at bit 11, and the low
                // 11 bits hold minutes since midnight, e.g. 23:45 gives 1425.
                int v = (crew ? 1 << 14 : 0) | (cardOut ? 1 << 13 : 0) | (int)c.Act << 11 | (int)(c.Utc - day).TotalMinutes;
                r.AddRange([(byte)(v >> 8), (byte)v]);
            }
            recs.Add(r.ToArray());
        }
        // Offset of the last record: the sum of the lengths of all the records before it.
        int newest = recs.Take(recs.Count - 1).Sum(x => x.Length);
        // First pointer 0, newest pointer, the records, then 40 zero bytes.
        return [0, 0, (byte)(newest >> 8), (byte)newest, .. recs.SelectMany(x => x), .. new byte[40]];
    }

    public byte[] Build()
    {
        Block(DddParser.EF_ICC, 0, [0x01, .. Latin("ICC", 24)]);
        Block(DddParser.EF_IC, 0, [0x02, 0, 0, 0, 1, 0, 0, 0]);
        // Record counts are at least 1 even when the lists are empty.
        Block(DddParser.EF_APP, 0, [1, 0, 1, 12, 24, 0x1E, 0x00, 0, (byte)Math.Max(1, Vehicles.Count), (byte)Math.Max(1, Places.Count)]);
        Block(DddParser.EF_CERT, 0, new byte[194]);
        var id = new List<byte> { 17 };
        id.AddRange(Latin(CardNumber, 16)); id.AddRange(Intl("PREFECTURE", 36));
        // Both earlier dates are set to five years before Expiry.
        id.AddRange(U32(Expiry.AddYears(-5))); id.AddRange(U32(Expiry.AddYears(-5))); id.AddRange(U32(Expiry));
        id.AddRange(Intl(Surname, 36)); id.AddRange(Intl(FirstNames, 36));
        id.AddRange([Bcd(Birth.Year / 100), Bcd(Birth.Year % 100), Bcd(Birth.Month), Bcd(Birth.Day), (byte)'f', (byte)'r']);
        Block(DddParser.EF_IDENT, 0, id.ToArray());
        // Time of the latest change, or one year before Expiry when there are no changes.
        Block(DddParser.EF_DOWNLOAD, 0, U32(Changes.Count > 0 ? Changes.Max(c => c.Utc) : Expiry.AddYears(-1)));
        Block(DddParser.EF_LICENCE, 0, [.. Intl("PREFECTURE", 36), 17, .. Latin(Licence, 16)]);
        Block(DddParser.EF_EVENTS, 0, Evts(Events));
        Block(DddParser.EF_FAULTS, 0, Evts(Faults));
        if (Changes.Count > 0) Block(DddParser.EF_ACTIVITY, 0, Activity(Changes, Crew, CardOut));
        var veh = new List<byte> { 0, 0 };
        foreach (var v in Vehicles) { veh.AddRange([.. U24(v.OdoBegin), .. U24(v.OdoEnd), .. U32(v.First), .. U32(v.Last), 17, .. Intl(v.Reg, 14), 0, 0]); }
        // With no vehicles, one 31-byte zero record, the same size as a filled one.
        if (Vehicles.Count == 0) veh.AddRange(new byte[31]);
        Block(DddParser.EF_VEHICLES, 0, veh.ToArray());
        var plc = new List<byte> { 0 };
        foreach (var p in Places) plc.AddRange([.. U32(p.Utc), (byte)p.Type, (byte)p.Nation, (byte)p.Region, .. U24(p.Odo)]);
        Block(DddParser.EF_PLACES, 0, plc.ToArray());
        if (Control is { } c) Block(DddParser.EF_CONTROL, 0, [(byte)c.Type, .. U32(c.Utc), 4, 17, .. Latin(c.Card, 16), 17, .. Intl(c.Reg, 14)]);
        var spe = new List<byte> { 0, 0 };
        foreach (var s in Conditions) spe.AddRange([.. U32(s.Utc), (byte)s.Type]);
        Block(DddParser.EF_SPECIFIC, 0, spe.ToArray());
        return o.ToArray();
    }

    /// <summary>
    /// Each 24-byte record is followed by one all-zero 24-byte record, so an empty list still
    /// yields 24 bytes.
    /// </summary>
    static byte[] Evts(List<(int Type, DateTime Begin, DateTime End, string Reg)> l)
        => l.SelectMany(e => (byte[])[(byte)e.Type, .. U32(e.Begin), .. U32(e.End), 17, .. Intl(e.Reg, 14)]).Concat(new byte[24]).ToArray();

    /// <summary>Adds a day pattern in UTC: (start hour, act) pairs from a given day.</summary>
    public DddBuilder Day(DateTime day, params (double H, Act A)[] acts)
    {
        // Fractional hours give minutes, e.g. 20.5 gives 20:30 of that date.
        foreach (var (h, a) in acts) Changes.Add((day.Date.AddHours(h), a));
        return this;
    }

    /// <summary>
    /// The sample card of stubs/: five weeks of night services (21h→05h30 Paris time), a vehicle,
    /// places, an event, a fault, a control and a special condition.
    /// </summary>
    public static DddBuilder Sample()
    {
        var b = new DddBuilder { Surname = "DURAND", FirstNames = "Sophie", CardNumber = "F100000047110100", Licence = "F12AB3456" };
        var first = new DateTime(2026, 11, 2);
        for (var d = first; d < first.AddDays(35); d = d.AddDays(1))
        {
            // Friday's shift is kept and runs into Saturday morning, because its second half is
            // added on d + 1.
            if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) continue;
            // Paris is UTC+1 here: 21h00 local = 20h00 UTC.
            b.Day(d, (20, Act.Travail), (20.5, Act.Conduite), (23, Act.Repos), (23.75, Act.Conduite));
            b.Day(d.AddDays(1), (1.75, Act.Dispo), (2, Act.Conduite), (3.5, Act.Travail), (4.5, Act.Repos));
            // Start and end places per shift: the odometer reads 100000 + 400 per elapsed day,
            // e.g. day 7 gives 102800 at the start and 103180 at the end.
            b.Places.Add((d.AddHours(20), 0, 17, 4, 100000 + (d - first).Days * 400));
            b.Places.Add((d.AddDays(1).AddHours(4.5), 1, 17, 4, 100000 + (d - first).Days * 400 + 380));
        }
        // One vehicle covers the whole period, from the first shift start to day 35.
        b.Vehicles.Add((first.AddHours(20), first.AddDays(35), 100000, 110000, "AB-123-CD"));
        b.Events.Add((0x05, first.AddDays(8).AddHours(20.4), first.AddDays(8).AddHours(20.5), "AB-123-CD"));
        b.Faults.Add((0x35, first.AddDays(15).AddHours(2), first.AddDays(15).AddHours(2.2), "AB-123-CD"));
        b.Conditions.Add((first.AddDays(22).AddHours(22), 3));
        b.Control = (1, first.AddDays(30).AddHours(22), "F990000000000001", "AB-123-CD");
        return b;
    }
}
