/*
 * Turns driver card activity changes and stored manual entries into a merged local-time timeline,
 * then groups it into services separated by long enough rest. Each service is totalled when it is
 * closed, including night, Sunday and holiday minutes. Vehicle and km data are attached to each
 * service afterwards. The constructor runs both build steps in order, so every other method reads
 * the finished Timeline and Services lists. From those lists the class produces period totals with
 * two overtime bands, meal and overnight allowance suggestions for a service, and the reasons for
 * an overnight stay.
 */
using System.Globalization;

namespace TachoCore;

public class Segment
{
    public DateTime Start, End;
    public Act Act;
    public bool Manual, CardOut, Crew;
    public double Min => (End - Start).TotalMinutes;
}

public class Service
{
    public DateTime Start, End;
    public double Conduite, Travail, Dispo, Repos, Nuit, Km, Dimanche, Ferie, PremierMai;
    public bool HasManual, AllManual, NightWork0to5;
    public double? RestAfter;
    public List<Segment> Segs = new();
    public string Vehicule = "";
    public DateTime Date => Start.Date;
    public double Effectif => Conduite + Travail + Dispo;
    public double Amplitude => (End - Start).TotalMinutes;
}

public class Infraction
{
    public DateTime Start, End;
    public double DureeMin;
    public string Nature = "", Gravite = "Infraction", Detail = "";
}

public class PeriodTotal
{
    public string Label = "";
    public DateTime From, To;
    public double Conduite, Travail, Dispo, Repos, Effectif, Nuit, Amplitude, Hs1, Hs2, Km, Dimanche, Ferie, PremierMai;
    public int Services;
}

public class Analyzer
{
    public Settings S;
    public DriverCardData? Card;
    public UserStore Store;
    private readonly TimeZoneInfo tz;
    public List<Segment> Timeline = new(); // local times
    public List<Service> Services = new();

    public Analyzer(DriverCardData? card, UserStore store)
    {
        Card = card;
        Store = store ?? new UserStore();
        S = Store.Parametres;
        tz = S.Tz();
        BuildTimeline();
        BuildServices();
    }

    public DateTime Local(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz);

    void BuildTimeline()
    {
        var a = new List<Segment>();
        if (Card != null)
            foreach (var d in Card.Days.OrderBy(d => d.DateUtc).ToList())
            {
                var ch = d.Changes.OrderBy(c => c.TimeUtc).ToList();
                for (int i = 0; i < ch.Count; i++)
                {
                    // Each change lasts until the next change of the same card day, and the last
                    // one lasts until the end of that UTC day; zero or negative spans are skipped.
                    var end = i + 1 < ch.Count ? ch[i + 1].TimeUtc : d.DateUtc.AddDays(1);
                    if (end <= ch[i].TimeUtc) continue;
                    a.Add(new Segment { Start = Local(ch[i].TimeUtc), End = Local(end), Act = ch[i].Activity, CardOut = ch[i].CardNotInserted, Crew = ch[i].Crew });
                }
            }
        // manual overrides
        foreach (var m in Store.ActivitesManuelles.OrderBy(m => m.Start))
        {
            if (m.End <= m.Start) continue;
            var res = new List<Segment>();
            foreach (var s in a)
            {
                // A card segment overlapping the override keeps only its parts before and after
                // it, so a segment covering the whole override is split in two.
                if (s.End <= m.Start || s.Start >= m.End) { res.Add(s); continue; }
                if (s.Start < m.Start) res.Add(new Segment { Start = s.Start, End = m.Start, Act = s.Act, CardOut = s.CardOut, Manual = s.Manual, Crew = s.Crew });
                if (s.End > m.End) res.Add(new Segment { Start = m.End, End = s.End, Act = s.Act, CardOut = s.CardOut, Manual = s.Manual, Crew = s.Crew });
            }
            res.Add(new Segment { Start = m.Start, End = m.End, Act = m.Activite, Manual = true });
            a = res.OrderBy(x => x.Start).ToList();
        }
        // merge
        foreach (var s in a.OrderBy(x => x.Start))
        {
            var last = Timeline.LastOrDefault();
            if (last != null && last.End == s.Start && last.Act == s.Act && last.Manual == s.Manual && last.CardOut == s.CardOut)
                last.End = s.End;
            else Timeline.Add(s);
        }
    }

    void BuildServices()
    {
        Service? cur = null;
        // restGap adds rest segments and uncovered gaps since the last non-rest segment, e.g. 45
        // min of rest plus a 30 min gap gives 75.
        double restGap = 0;
        var pending = new List<Segment>();
        DateTime prevEnd = default;
        foreach (var s in Timeline)
        {
            if (prevEnd != default && s.Start > prevEnd) restGap += (s.Start - prevEnd).TotalMinutes;
            prevEnd = s.End;
            // Rest is held back until the next non-rest segment decides whether it belongs to the
            // current service; rest before the first service or after the last is never attached.
            if (s.Act == Act.Repos)
            {
                pending.Add(s);
                restGap += s.Min;
                continue;
            }
            // In calendar mode a change of local date also starts a new service, even after a
            // short break.
            bool newSv = cur == null || restGap >= S.ReposSeparationMinutes ||
                (S.Decoupage == SplitMode.Calendaire && s.Start.Date != cur.Start.Date);
            if (newSv)
            {
                // When a new service starts, the pending rest that separated the two services is
                // dropped rather than added to either one.
                if (cur != null) Close(cur);
                cur = new Service { Start = s.Start };
                Services.Add(cur);
            }
            else pending.ForEach(p => cur!.Segs.Add(p));
            pending.Clear();
            restGap = 0;
            cur!.Segs.Add(s);
            cur.End = s.End;
        }
        if (cur != null) Close(cur);
        for (int i = 0; i + 1 < Services.Count; i++)
            Services[i].RestAfter = (Services[i + 1].Start - Services[i].End).TotalMinutes;
        foreach (var sv in Services)
        {
            // The vehicle is the last card record whose use overlaps the service, ends included;
            // km sums every record strictly overlapping it, so one record can count in two
            // services.
            var vu = Card?.Vehicles.LastOrDefault(x => Local(x.FirstUse) <= sv.End && Local(x.LastUse) >= sv.Start);
            if (vu != null) sv.Vehicule = vu.Registration;
            sv.Km = Card?.Vehicles.Where(x => Local(x.FirstUse) < sv.End && Local(x.LastUse) > sv.Start).Sum(x => x.Km) ?? 0;
        }
    }

    void Close(Service sv)
    {
        foreach (var s in sv.Segs)
        {
            // Any activity other than driving, work or availability is counted as rest.
            switch (s.Act) { case Act.Conduite: sv.Conduite += s.Min; break; case Act.Travail: sv.Travail += s.Min; break; case Act.Dispo: sv.Dispo += s.Min; break; default: sv.Repos += s.Min; break; }
            if (s.Act == Act.Conduite || s.Act == Act.Travail || s.Act == Act.Dispo)
            {
                sv.Nuit += NightOverlap(s.Start, s.End);
                if (Overlap(s.Start, s.End, TimeSpan.Zero, TimeSpan.FromHours(5)) > 0) sv.NightWork0to5 = true;
                // The segment is split at each local midnight so that Sunday and holiday minutes
                // go to the right day; 1 May counts only as PremierMai, never also as Ferie.
                for (DateTime day = s.Start.Date; day < s.End; day = day.AddDays(1))
                {
                    double ov = ((s.End < day.AddDays(1) ? s.End : day.AddDays(1)) - (s.Start > day ? s.Start : day)).TotalMinutes;
                    if (ov <= 0) continue;
                    if (day.DayOfWeek == DayOfWeek.Sunday) sv.Dimanche += ov;
                    if (day.Month == 5 && day.Day == 1) sv.PremierMai += ov;
                    else if (Holidays.IsHoliday(day)) sv.Ferie += ov;
                }
            }
        }
        sv.HasManual = sv.Segs.Any(x => x.Manual);
        // All on an empty sequence is true, so a service with no non-rest segment counts as all
        // manual.
        sv.AllManual = sv.Segs.Where(x => x.Act != Act.Repos).All(x => x.Manual);
    }

    public double NightOverlap(DateTime a, DateTime b) => Overlap(a, b, S.NightStartTs, S.NightEndTs);

    /// <summary>
    /// Adds a segment's overlap with a daily window starting at ws and ending at we; when we is not
    /// after ws the window ends next day. Starting a day early catches a window opened the evening
    /// before. Example: window 21:00–06:00, segment 04:00–07:00: the previous day's window gives
    /// 04:00–06:00, 120 min, and the same day's window gives nothing.
    /// </summary>
    static double Overlap(DateTime a, DateTime b, TimeSpan ws, TimeSpan we)
    {
        double tot = 0;
        for (var day = a.Date.AddDays(-1); day <= b.Date; day = day.AddDays(1))
        {
            var ns = day + ws;
            var ne = (we > ws ? day + we : day.AddDays(1) + we);
            double ov = ((b < ne ? b : ne) - (a > ns ? a : ns)).TotalMinutes;
            if (ov > 0) tot += ov;
        }
        return tot;
    }

    public List<Service> ServicesIn(DateTime from, DateTime to) => Services.Where(s => s.Date >= from.Date && s.Date <= to.Date).ToList();

    public (DateTime From, DateTime To)? Available()
    {
        if (Timeline.Count == 0) return null;
        return (Timeline.First().Start.Date, Timeline.Last().End.Date);
    }

    /// <summary>
    /// Goes back to Monday: Sunday gives (0+6)%7 = 6 days back, Monday 0.
    /// </summary>
    public static DateTime WeekStart(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    public PeriodTotal Sum(IEnumerable<Service> list, string label)
    {
        var p = new PeriodTotal { Label = label };
        foreach (var s in list)
        {
            p.Conduite += s.Conduite; p.Travail += s.Travail; p.Dispo += s.Dispo; p.Repos += s.Repos;
            p.Effectif += s.Effectif; p.Nuit += s.Nuit; p.Amplitude += s.Amplitude; p.Km += s.Km;
            p.Dimanche += s.Dimanche; p.Ferie += s.Ferie; p.PremierMai += s.PremierMai; p.Services++;
        }
        return p;
    }

    public List<PeriodTotal> Periods(DateTime from, DateTime to, OvertimeMode mode)
    {
        var list = new List<PeriodTotal>();
        double hs1Th = mode == OvertimeMode.Semaine ? S.Hs1Semaine : (mode == OvertimeMode.Quatorzaine ? S.Hs1Quatorzaine : S.Hs1Mois);
        double hs2Th = mode == OvertimeMode.Semaine ? S.Hs2Semaine : (mode == OvertimeMode.Quatorzaine ? S.Hs2Quatorzaine : S.Hs2Mois);
        double legal = mode == OvertimeMode.Semaine ? S.MaxSemaine : (mode == OvertimeMode.Quatorzaine ? S.MaxQuatorzaine : S.MaxMois);

        // Fortnights start on a Monday of an odd ISO week, so a start in an even week moves back
        // one week.
        DateTime cur = mode == OvertimeMode.Mois ? new DateTime(from.Year, from.Month, 1) : WeekStart(from);
        if (mode == OvertimeMode.Quatorzaine && ISOWeek.GetWeekOfYear(cur) % 2 == 0) cur = cur.AddDays(-7);
        while (cur <= to)
        {
            DateTime end = mode switch { OvertimeMode.Semaine => cur.AddDays(7), OvertimeMode.Quatorzaine => cur.AddDays(14), _ => cur.AddMonths(1) };
            // A service belongs to the period holding its start date, even when it runs past the
            // period end.
            var period = Sum(Services.Where(s => s.Date >= cur && s.Date < end), "");
            period.From = cur; period.To = end.AddDays(-1);
            period.Label = mode == OvertimeMode.Mois ? cur.ToString("MMMM yyyy", Fmt.Fr) : $"{cur:dd/MM} – {period.To:dd/MM/yyyy}";
            double h = period.Effectif / 60;
            // Hs1 covers hours between the first and second thresholds, Hs2 those between the
            // second threshold and the legal maximum, in minutes. Example: 46 h worked, thresholds
            // 35 and 43, maximum 48: Hs1 = 8 h (480), Hs2 = 3 h (180).
            period.Hs1 = Math.Clamp(h - hs1Th, 0, hs2Th - hs1Th) * 60;
            period.Hs2 = Math.Clamp(h - hs2Th, 0, legal - hs2Th) * 60;
            list.Add(period);
            cur = end;
        }
        return list;
    }

    public FraisJour FraisFor(Service sv)
    {
        // A stored entry for the service date wins, so services sharing a date get the same stored
        // entry.
        var stored = Store.Frais.FirstOrDefault(f => f.Date.Date == sv.Date);
        if (stored != null) return stored;
        bool work = sv.Effectif > 0;
        var j = new FraisJour
        {
            Date = sv.Date,
            CasseCroute = S.PaniersAuto && work && sv.Nuit > 0,
            PetitDejeuner = S.PaniersAuto && work && sv.Nuit > 0,
            RepasUnique = S.PaniersAuto && work && sv.Nuit == 0
        };
        if (S.DecoucherAuto && work)
        {
            var raison = DecoucherRaison(sv);
            if (raison != null) { if (S.DecoucherDeuxRepas) j.Decoucher2Repas = true; else j.Decoucher1Repas = true; j.Note = "Découcher détecté : " + raison; }
        }
        return j;
    }

    public string? DecoucherRaison(Service sv)
    {
        var raisons = new List<string>();
        // The rest-based reason needs a following rest shorter than the limit, so the last
        // service, with no RestAfter, never gets it.
        if (sv.RestAfter is double ra && ra < S.DecoucherReposMaxH * 60)
        {
            // An unparsable end-time setting falls back to 09:00; a late end means the service has
            // night minutes and ends after that time but before night start.
            var fin = TimeSpan.TryParse(S.DecoucherFinApres, out var t) ? t : new TimeSpan(9, 0, 0);
            var hFin = sv.End.TimeOfDay;
            bool finTardif = sv.Nuit > 0 && hFin > fin && hFin < S.NightStartTs;
            bool amp = sv.Amplitude > S.DecoucherAmplitudeH * 60;
            if (finTardif || amp)
                raisons.Add($"fin de service à {Fmt.HH(sv.End)}" + (amp ? ", amplitude " + Fmt.H(sv.Amplitude) : "") + $", repos suivant {Fmt.H(ra)} (< {S.DecoucherReposMaxH:0}h)");
        }
        if (!string.IsNullOrWhiteSpace(S.LieuDomicile) && Card != null)
        {
            // Only place records of entry type 1 or 3 within three hours of the service end count,
            // and the last such record in card order is used.
            var lp = Card.Places.Where(p => p.EntryType is 1 or 3 && Local(p.TimeUtc) >= sv.End.AddHours(-3) && Local(p.TimeUtc) <= sv.End.AddHours(3))
                .LastOrDefault();
            if (lp != null)
            {
                var parts = S.LieuDomicile.Split('/');
                // The home setting reads Country or Country/Region; the region is compared only
                // when it parses as an integer, otherwise only the country decides.
                if (!(string.Equals(lp.Country, parts[0].Trim(), StringComparison.OrdinalIgnoreCase) && (parts.Length < 2 || !int.TryParse(parts[1], out int dr) || dr == lp.Region)))
                    raisons.Add($"lieu de fin {lp.Country}/{lp.Region} ≠ domicile {S.LieuDomicile}");
            }
        }
        return raisons.Count > 0 ? string.Join(" ; ", raisons) : null;
    }
}
