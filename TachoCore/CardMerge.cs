/*
 * Merges several parsed downloads of one driver card into one record. Null inputs are dropped and
 * the rest are ordered by the date of their last day. Card and holder fields come from the newest
 * download, and each list is unioned with duplicates removed by a key. Returns null when no inputs
 * remain, and the single input itself when only one does.
 */
using System.Linq;
namespace TachoCore;

/// <summary>Fusionne les données de plusieurs téléchargements d'une même carte (jours absents des archives précédentes).</summary>
public static class CardMerge
{
    public static DriverCardData? Merge(IEnumerable<DriverCardData?> list)
    {
        // Inputs with no days sort by the default DateTime, so they come first and lose to any
        // input that has days.
        var l = list.Where(x => x != null).OrderBy(x => x!.Days.LastOrDefault()?.DateUtc ?? default).ToList();
        if (l.Count == 0) return null;
        if (l.Count == 1) return l[0];
        var last = l[^1]!;
        // LastDownload is the latest non-null value across the inputs.
        var m = new DriverCardData
        {
            Generation = last.Generation, Surname = last.Surname, FirstNames = last.FirstNames, CardNumber = last.CardNumber,
            IssuingNation = last.IssuingNation, IssuingAuthority = last.IssuingAuthority, BirthDate = last.BirthDate,
            CardIssueDate = last.CardIssueDate, CardValidityBegin = last.CardValidityBegin, CardExpiry = last.CardExpiry,
            LastDownload = l.Max(x => x!.LastDownload), LicenceNumber = last.LicenceNumber, LicenceNation = last.LicenceNation,
            LastControl = last.LastControl, SourceFile = string.Join(" + ", l.Select(x => Path.GetFileName(x!.SourceFile)))
        };
        var byDate = new Dictionary<DateTime, DailyRecord>();
        // For each date, the copy with more activity changes wins. On a tie the later input
        // replaces the earlier one, so two 5-change copies keep the newer download's day.
        foreach (var s in l) foreach (var d in s!.Days) if (!byDate.TryGetValue(d.DateUtc, out var e) || d.Changes.Count >= e.Changes.Count) byDate[d.DateUtc] = d;
        m.Days = byDate.Values.OrderBy(x => x.DateUtc).ToList();
        // Duplicate vehicles keep the last copy, which comes from the newest input; the lists
        // below keep the first copy.
        m.Vehicles = l.SelectMany(x => x!.Vehicles).GroupBy(v => (v.FirstUse, v.Registration)).Select(g => g.Last()).OrderBy(v => v.FirstUse).ToList();
        m.Places = l.SelectMany(x => x!.Places).GroupBy(v => (v.TimeUtc, v.EntryType)).Select(g => g.First()).OrderBy(v => v.TimeUtc).ToList();
        m.Events = l.SelectMany(x => x!.Events).GroupBy(v => (v.Type, v.BeginUtc)).Select(g => g.First()).OrderBy(v => v.BeginUtc).ToList();
        m.Faults = l.SelectMany(x => x!.Faults).GroupBy(v => (v.Type, v.BeginUtc)).Select(g => g.First()).OrderBy(v => v.BeginUtc).ToList();
        m.Conditions = l.SelectMany(x => x!.Conditions).GroupBy(v => (v.Type, v.TimeUtc)).Select(g => g.First()).OrderBy(v => v.TimeUtc).ToList();
        m.Warnings = l.SelectMany(x => x!.Warnings).Distinct().ToList();
        return m;
    }
}
