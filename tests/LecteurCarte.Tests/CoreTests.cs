/*
 * Unit tests for the core library, built on card images produced by DddBuilder. They cover parsing
 * of identity, activity words and the cyclic activity buffer; merging downloads; the analyzer's
 * services, periods and time categories; infraction checks; pay and allowance calculations; report
 * and CSV output; the week chart; the updater's manifest and download checks; and the JSON user
 * store. Card times are written in UTC and read back in Paris local time, so expected local hours
 * are the UTC hour plus one in winter or two in summer. Cards.An is the shared entry point: it
 * builds an Analyzer from a builder, with optional settings and store.
 */
using System.Net;
using System.Text;
using TachoCore;

namespace LecteurCarte.Tests;

public class DddParserTests
{
    [Fact]
    public void Gen1DownloadGivesIdentityDaysAndRecords()
    {
        // The sample card with Crew set: every activity change must come back with the crew bit
        // and none with slot 2 or card-not-inserted.
        var b = DddBuilder.Sample();
        b.Crew = true;
        var d = DddParser.Parse(b.Build());
        Assert.Equal(("DURAND", "Sophie", "F100000047110100", "F"), (d.Surname, d.FirstNames, d.CardNumber, d.IssuingNation));
        Assert.Equal(new DateTime(2030, 6, 30), d.CardExpiry);
        Assert.Equal(new DateTime(1980, 4, 12), d.BirthDate);
        Assert.Equal(("F12AB3456", "F"), (d.LicenceNumber, d.LicenceNation));
        Assert.Equal("Gen1", d.Generation);
        Assert.Equal(34, d.Days.Count);
        var day = d.Days[0];
        Assert.Equal(new DateTime(2026, 11, 2), day.DateUtc);
        // The first day's four changes, in card order; the second (driving) starts at 20:30 UTC.
        Assert.Equal(new[] { Act.Travail, Act.Conduite, Act.Repos, Act.Conduite }, day.Changes.Select(c => c.Activity).ToArray());
        Assert.Equal(new DateTime(2026, 11, 2, 20, 30, 0), day.Changes[1].TimeUtc);
        Assert.All(day.Changes, c => Assert.True(c.Crew && !c.Slot2 && !c.CardNotInserted));
        Assert.Equal("AB-123-CD", Assert.Single(d.Vehicles).Registration);
        Assert.Equal(10000, d.Vehicles[0].Km);
        // 50 place records; the second gives its country, region and entry type.
        Assert.Equal(50, d.Places.Count);
        Assert.Equal(("F", 4, 1), (d.Places[1].Country, d.Places[1].Region, d.Places[1].EntryType));
        // One event, one fault, one special condition and a last control are expected, with no
        // warning for a well-formed file.
        Assert.Equal("Insertion de carte en cours de conduite", Assert.Single(d.Events).Label);
        Assert.True(Assert.Single(d.Faults).IsFault);
        Assert.Equal(3, Assert.Single(d.Conditions).Type);
        Assert.Equal(("F990000000000001", "AB-123-CD"), (d.LastControl!.CardNumber, d.LastControl.Registration));
        Assert.Empty(d.Warnings);
    }

    [Fact]
    public void ActivityWordBitsGoToTheirFields()
    {
        // One record of 16 bytes: two words, 0x0800 = availability at 00:00, then slot 2 (bit 15),
        // crew (bit 14), card out (bit 13), driving (bits 11-12) at 10:00.
        int w = 0x8000 | 0x4000 | 0x2000 | 3 << 11 | 600;
        // w is 0xFA58, so its bytes are 0xFA and 0x58: 0x8000|0x4000|0x2000 set the three flags,
        // 3<<11 gives 0x1800 for the activity, and 600 minutes is the time. The four leading bytes
        // put both the oldest and newest record at offset 0. The record's 16 bytes end with the
        // two activity words.
        byte[] a = [0, 0, 0, 0, 0, 0, 0, 16, .. DddBuilder.U32(new DateTime(2026, 3, 2)), 0, 1, 0, 50, 0x08, 0x00, (byte)(w >> 8), (byte)w];
        var c = Assert.Single(DddParser.ParseActivity(a, null)).Changes;
        Assert.Equal((Act.Dispo, false, false, false), (c[0].Activity, c[0].Slot2, c[0].Crew, c[0].CardNotInserted));
        Assert.Equal((Act.Conduite, true, true, true), (c[1].Activity, c[1].Slot2, c[1].Crew, c[1].CardNotInserted));
        Assert.Equal(new DateTime(2026, 3, 2, 10, 0, 0), c[1].TimeUtc);
    }

    [Fact]
    public void WrappedCyclicBufferReadsTheSameDays()
    {
        var a = DddBuilder.Activity(DddBuilder.Sample().Changes);
        // n is the buffer size without the four pointer bytes. Bytes 2 and 3 hold the newest
        // record's offset, and the oldest starts at 0.
        int n = a.Length - 4, k = 100, oldest = 0, newest = a[2] << 8 | a[3];
        // Rotating the buffer left by k moves every record k bytes back, so the first record crosses
        // the end of the buffer.
        var buf = a.Skip(4).Skip(k).Concat(a.Skip(4).Take(k)).ToArray();
        // Each offset moves back by k modulo n. For example, with n = 1000, the oldest record
        // moves from 0 to 900, so it now runs past the end and continues at the start.
        int o2 = (oldest - k + n) % n, n2 = (newest - k + n) % n;
        byte[] wrapped = [(byte)(o2 >> 8), (byte)o2, (byte)(n2 >> 8), (byte)n2, .. buf];
        var expected = DddParser.ParseActivity(a, null);
        var got = DddParser.ParseActivity(wrapped, null);
        Assert.Equal(expected.Select(x => (x.DateUtc, x.Changes.Count)), got.Select(x => (x.DateUtc, x.Changes.Count)));
        // Beyond matching day dates and counts, the first day's changes must be equal one by one.
        Assert.Equal(expected[0].Changes, got[0].Changes);
    }

    [Fact]
    public void FileWithoutIdentificationIsRefused()
    {
        // Without signatures, the builder emits only the events block of 24 zero bytes. Cut to its
        // first 29 bytes, the image holds no identification, and Parse must throw.
        var b = new DddBuilder { Signatures = false };
        var bytes = b.Block(DddParser.EF_EVENTS, 0, new byte[24]).Build().Take(29).ToArray();
        Assert.Throws<InvalidDataException>(() => DddParser.Parse(bytes));
    }

    [Fact]
    public void TruncatedBlockWarnsAndKeepsEarlierBlocks()
    {
        var bytes = DddBuilder.Sample().Build();
        // Dropping the last 10 bytes breaks the final block only. Parsing must keep going with a
        // "Bloc invalide" warning and still return the identity and all 34 days.
        var d = DddParser.Parse(bytes.Take(bytes.Length - 10).ToArray());
        Assert.Contains(d.Warnings, w => w.StartsWith("Bloc invalide"));
        Assert.Equal("DURAND", d.Surname);
        Assert.Equal(34, d.Days.Count);
    }
}

public class CardMergeTests
{
    [Fact]
    public void TwoDownloadsOfOneCardMerge()
    {
        // The earlier download has more changes on the 3rd: its day wins over the later one.
        var a = new DddBuilder().Day(new DateTime(2026, 3, 2), (8, Act.Travail), (12, Act.Repos)).Day(new DateTime(2026, 3, 3), (8, Act.Conduite), (9, Act.Travail), (9.5, Act.Dispo), (10, Act.Repos));
        var b = new DddBuilder { FirstNames = "Paul-Henri" }.Day(new DateTime(2026, 3, 3), (8, Act.Conduite), (10, Act.Repos))
            .Day(new DateTime(2026, 3, 4), (8, Act.Travail), (12, Act.Repos));
        // Identity comes from the later download (its first names win), and the days are the union
        // of both downloads.
        var m = CardMerge.Merge([DddParser.Parse(a.Build()), DddParser.Parse(b.Build())])!;
        Assert.Equal("Paul-Henri", m.FirstNames);
        Assert.Equal(new[] { 2, 3, 4 }, m.Days.Select(d => d.DateUtc.Day));
        // The shared day takes the earlier download's longer change list.
        Assert.Equal(5, m.Days[1].Changes.Count);
    }
}

/// <summary>Small card days in UTC; March 2026 is UTC+1 in Paris, May to October UTC+2.</summary>
public static class Cards
{
    /// <summary>
    /// The callback edits st.Parametres before the Analyzer is built, so settings like splitting
    /// mode or hourly rate take effect in its services.
    /// </summary>
    public static Analyzer An(DddBuilder b, Action<Settings> set = null, UserStore st = null)
    {
        st ??= new UserStore();
        set?.Invoke(st.Parametres);
        return new Analyzer(DddParser.Parse(b.Build()), st);
    }

    /// <summary>Night services 21h→5h30 Paris time (20h→4h30 UTC, winter), from a Monday.</summary>
    public static DddBuilder Nights(DateTime first, int count, double endUtc = 4.5)
    {
        // Each night uses two builder days: the evening part on day i and the early-morning part
        // on day i + 1. Successive nights therefore add to the same dates.
        var b = new DddBuilder();
        for (int i = 0; i < count; i++)
        {
            // Driving runs 20:30–23:00 and 23:45–02:00 UTC, 150 + 135 = 285 minutes, which is
            // 4h45.
            b.Day(first.AddDays(i), (20, Act.Travail), (20.5, Act.Conduite), (23, Act.Repos), (23.75, Act.Conduite));
            // Work runs 20:00–20:30 and 02:00–endUtc; with the default 4.5 that is 30 + 150 = 180
            // minutes, or 3h00. The service spans 8h30.
            b.Day(first.AddDays(i + 1), (2, Act.Travail), (endUtc, Act.Repos));
        }
        return b;
    }
}

public class AnalyzerTests
{
    [Fact]
    public void TimelineIsLocalAndManualSegmentsOverrideTheCard()
    {
        var st = new UserStore();
        // The manual segment is given in local time: card rest begins at 12:00 local, and the
        // service's 120 minutes of rest means the manual work starts at 14:00 local, not 14:00
        // UTC.
        st.ActivitesManuelles.Add(new ManualSegment { Start = new DateTime(2026, 3, 2, 14, 0, 0), End = new DateTime(2026, 3, 2, 16, 0, 0), Activite = Act.Travail });
        var a = Cards.An(new DddBuilder().Day(new DateTime(2026, 3, 2), (0, Act.Repos), (7, Act.Conduite), (11, Act.Repos)), st: st);
        // The card's 07:00–11:00 UTC driving shows in the timeline as 08:00–12:00 local.
        Assert.Contains(a.Timeline, s => s.Act == Act.Conduite && s.Start == new DateTime(2026, 3, 2, 8, 0, 0) && s.End.Hour == 12);
        var sv = Assert.Single(a.Services);
        // 240 minutes of card driving, 120 of manual work and 120 of rest between them; the
        // service mixes card and manual data.
        Assert.Equal((240, 120, 120), (sv.Conduite, sv.Travail, sv.Repos));
        Assert.True(sv.HasManual && !sv.AllManual);
    }

    [Fact]
    public void ServicesSplitByRestOrAtMidnightInCalendarMode()
    {
        var b = new DddBuilder().Day(new DateTime(2026, 3, 2), (6, Act.Conduite), (9, Act.Repos), (11, Act.Travail), (13, Act.Repos), (21, Act.Travail), (23.5, Act.Conduite))
            .Day(new DateTime(2026, 3, 3), (2, Act.Repos));
        var a = Cards.An(b);
        Assert.Equal(2, a.Services.Count);
        // The first service has 180 minutes of driving plus 120 of work, and the 2h rest inside it
        // does not split it.
        Assert.Equal((300, 120), (a.Services[0].Conduite + a.Services[0].Travail, a.Services[0].Repos));
        // The 8h rest from 13:00 to 21:00 UTC separates the services and is recorded as the first
        // service's RestAfter. The last service has none.
        Assert.Equal(8 * 60, a.Services[0].RestAfter);
        Assert.Null(a.Services[1].RestAfter);
        // 21:00 UTC is 22:00 local in winter.
        Assert.Equal(new DateTime(2026, 3, 2, 22, 0, 0), a.Services[1].Start);
        // With a 600-minute separation threshold, the 8h rest no longer splits, leaving one
        // service.
        Assert.Single(Cards.An(b, s => s.ReposSeparationMinutes = 600).Services);
        var cal = Cards.An(b, s => s.Decoupage = SplitMode.Calendaire);
        // Calendar mode also cuts at local midnight, giving three services; the third starts at
        // 00:30 local.
        Assert.Equal(3, cal.Services.Count);
        Assert.Equal(new DateTime(2026, 3, 3, 0, 30, 0), cal.Services[2].Start);
    }

    [Fact]
    public void NightSundayHolidayAndFirstOfMayMinutes()
    {
        // 1 May 2022 is a Sunday, 14 July 2022 a Thursday; 21h→23h local is night work.
        var b = new DddBuilder().Day(new DateTime(2022, 5, 1), (6, Act.Travail), (8, Act.Repos))
            .Day(new DateTime(2022, 7, 14), (6, Act.Travail), (9, Act.Repos), (19, Act.Conduite), (21, Act.Repos));
        var a = Cards.An(b);
        // The first service, 08:00–10:00 local, is 120 minutes counted both as Sunday and as
        // first-of-May time, with no night minutes.
        Assert.Equal((120.0, 120.0, 0.0, 0.0), (a.Services[0].Dimanche, a.Services[0].PremierMai, a.Services[0].Ferie, a.Services[0].Nuit));
        // On the Thursday holiday, the 10h rest between 09:00 and 19:00 UTC yields two services:
        // 180 holiday minutes in the morning, then 120 minutes in the evening counted both as
        // night and holiday.
        Assert.Equal((0.0, 180.0, 0.0), (a.Services[1].Dimanche, a.Services[1].Ferie, a.Services[1].Nuit));
        Assert.Equal(120.0, a.Services[2].Nuit);
        Assert.Equal(120.0, a.Services[2].Ferie);
        // In 2008 Ascension falls on 1 May; 8 May is still a holiday.
        Assert.Equal(120.0, Cards.An(new DddBuilder().Day(new DateTime(2008, 5, 8), (6, Act.Travail), (8, Act.Repos))).Services[0].Ferie);
    }

    [Fact]
    public void PeriodsCountOvertimeBetweenThresholds()
    {
        var b = new DddBuilder();
        // 5 days of 9h30 work in the week of 2 March 2026: 47h30, i.e. 8h at 25 % and 4h30 at 50 %.
        for (int i = 0; i < 5; i++) b.Day(new DateTime(2026, 3, 2).AddDays(i), (6, Act.Travail), (15.5, Act.Repos));
        var a = Cards.An(b);
        var w = a.Periods(new DateTime(2026, 3, 2), new DateTime(2026, 3, 8), OvertimeMode.Semaine).Single();
        // 47.5 × 60 = 2850 effective minutes. 480 minutes at the first rate plus 270 at the second
        // is 750 minutes, or 12h30 above 35h, and the first band ends at 43h.
        Assert.Equal((47.5 * 60, 480.0, 270.0), (w.Effectif, w.Hs1, w.Hs2));
        var q = a.Periods(new DateTime(2026, 3, 2), new DateTime(2026, 3, 8), OvertimeMode.Quatorzaine).Single();
        // The fortnight period containing the week starts on the Monday before it, and with one
        // worked week it has no first-rate overtime.
        Assert.Equal((new DateTime(2026, 2, 23), 0.0), (q.From, q.Hs1));
        // Monthly periods are labelled with the French month name and the year.
        Assert.Equal("mars 2026", a.Periods(new DateTime(2026, 3, 2), new DateTime(2026, 3, 8), OvertimeMode.Mois).Single().Label);
    }
}

public class InfractionCheckerTests
{
    /// <summary>
    /// Runs the checker over a range wide enough to include every test day and keeps only the
    /// infraction natures.
    /// </summary>
    static List<string> Check(DddBuilder b) { var a = Cards.An(b); return InfractionChecker.Check(a, new DateTime(2020, 1, 1), new DateTime(2030, 1, 1)).Select(i => i.Nature).ToList(); }
    static readonly DateTime D = new(2026, 3, 2);

    [Fact]
    public void ContinuousDrivingAndTheSplitBreak()
    {
        // Five hours of driving from 06:00 to 11:00 with no break.
        Assert.Contains("Conduite continue > 4h30", Check(new DddBuilder().Day(D, (6, Act.Conduite), (11, Act.Repos))));
        // 2h, 15 min, 2h, 30 min, 2h: the split break resets the count.
        Assert.DoesNotContain("Conduite continue > 4h30", Check(new DddBuilder().Day(D, (6, Act.Conduite), (8, Act.Repos), (8.25, Act.Conduite), (10.25, Act.Repos), (10.75, Act.Conduite), (12.75, Act.Repos))));
        // 10 min then 30 min is no split break.
        Assert.Contains("Conduite continue > 4h30", Check(new DddBuilder().Day(D, (6, Act.Conduite), (8, Act.Repos), (8.17, Act.Conduite), (10.17, Act.Repos), (10.67, Act.Conduite), (12.67, Act.Repos))));
    }

    [Fact]
    public void DailyDrivingRestsAndWeeklyDriving()
    {
        // 4h + 4h + 2h30 of driving is 10h30 in one day, with 45-minute breaks so continuous
        // driving stays within limits.
        var day = Check(new DddBuilder().Day(D, (4, Act.Conduite), (8, Act.Repos), (8.75, Act.Conduite), (12.75, Act.Repos), (13.5, Act.Conduite), (16, Act.Repos)));
        Assert.Contains("Conduite journalière > 10h", day);
        // Work 06:00–10:00, an 8h rest, work 18:00–20:00, then a 10h rest to the next 06:00. This
        // gives one insufficient rest and one reduced rest.
        var rests = Check(new DddBuilder().Day(D, (6, Act.Travail), (10, Act.Repos), (18, Act.Travail), (20, Act.Repos))
            .Day(D.AddDays(1), (6, Act.Travail), (8, Act.Repos)));
        Assert.Contains("Repos journalier insuffisant (< 9h)", rests);
        Assert.Contains("Repos journalier réduit (9h à 11h)", rests);
        var week = new DddBuilder();
        // Each day drives 4h30 + 4h15 + 1h = 9h45 with 45-minute breaks. Over six days that is
        // 58h30, and every day is above 9h.
        for (int i = 0; i < 6; i++) week.Day(D.AddDays(i), (3, Act.Conduite), (7.5, Act.Repos), (8.25, Act.Conduite), (12.5, Act.Repos), (13.25, Act.Conduite), (14.25, Act.Repos));
        var w = Check(week);
        Assert.Contains("Conduite hebdomadaire > 56h", w);
        Assert.Contains("Conduite journalière > 9h (plus de 2 fois dans la semaine)", w);
    }
}

public class PaieTests
{
    [Fact]
    public void MonthAgainstBulletinWithAndWithoutShiftedBonuses()
    {
        // Two night services in February, three in March 2026.
        var b = Cards.Nights(new DateTime(2026, 2, 23), 2);
        // Copies March's changes into the February builder so a single card holds all five nights.
        foreach (var n in Cards.Nights(new DateTime(2026, 3, 2), 3).Changes) b.Changes.Add(n);
        var a = Cards.An(b, s => s.TauxHoraire = 12m);
        var march = a.ServicesIn(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
        var pay = PayCalc.Compute(a, march);
        // Each of the three March services earns one casse-croûte and one breakfast.
        Assert.Equal((3, 3), (pay.CasseCroute, pay.PetitDej));
        Assert.Equal(3 * 8.87m, pay.Lines.Single(l => l.Ligne == "Panier casse-croûte").Montant);
        // Base hours are the effective minutes converted to hours, times the 12 € rate, rounded to
        // cents.
        Assert.Equal(Math.Round((decimal)(pay.Effectif / 60) * 12m, 2), pay.Lines.Single(l => l.Ligne.StartsWith("Heures de base")).Montant);
        Assert.Equal(pay.Lines.Sum(l => l.Montant), pay.Total);

        var bul = new Bulletin { Mois = "2026-03", HeuresBase = pay.Effectif / 60, CasseCroute = 2, PetitDejeuner = 2 };
        var shifted = BulletinCompare.Compare(a, bul);
        Assert.True(shifted.Single(l => l.Ligne.StartsWith("Heures travaillées")).Ok);
        // With PrimesDecalees left at its default, the calculated casse-croûte count is 2,
        // matching the bulletin.
        Assert.Equal(("2", true), (shifted.Single(l => l.Ligne.StartsWith("Paniers casse")).Calcule, shifted.Single(l => l.Ligne.StartsWith("Paniers casse")).Ok));
        bul.PrimesDecalees = false;
        var same = BulletinCompare.Compare(a, bul).Single(l => l.Ligne.StartsWith("Paniers casse"));
        // Unshifted, the count is 3, and the gap reads -1, the bulletin's 2 minus 3.
        Assert.Equal(("3", false, "-1"), (same.Calcule, same.Ok, same.Ecart));
    }
}

public class FraisTests
{
    [Fact]
    public void NightServiceAndShortRestSuggestions()
    {
        // Second night ends at 10h local, 9h30 before the next one: a découcher.
        var b = Cards.Nights(new DateTime(2026, 3, 2), 1);
        // The second service ends at 09:00 UTC, 10:00 local. The next begins at 18:30 UTC, 9h30
        // later.
        b.Day(new DateTime(2026, 3, 3), (20, Act.Travail), (21, Act.Conduite)).Day(new DateTime(2026, 3, 4), (9, Act.Repos))
            .Day(new DateTime(2026, 3, 4), (18.5, Act.Travail), (20, Act.Repos));
        var a = Cards.An(b);
        var f0 = a.FraisFor(a.Services[0]);
        // A night service earns both a casse-croûte and a breakfast, but no single meal or
        // découcher.
        Assert.True(f0.CasseCroute && f0.PetitDejeuner && !f0.RepasUnique && !f0.Decoucher2Repas);
        var f1 = a.FraisFor(a.Services[1]);
        Assert.True(f1.Decoucher2Repas);
        Assert.StartsWith("Découcher détecté : fin de service à 10h00", f1.Note);
        // The third service, 18:30–20:00 UTC, earns a single meal.
        Assert.True(a.FraisFor(a.Services[2]).RepasUnique);
        a.Store.Frais.Add(new FraisJour { Date = a.Services[0].Date, Peage = 7.5m });
        // A stored FraisJour for the day replaces the suggestion, even one holding only a toll
        // amount.
        Assert.False(a.FraisFor(a.Services[0]).CasseCroute);
    }

    [Fact]
    public void TotalsAndResume()
    {
        var s = new Settings();
        var t = FraisTotaux.Of([new FraisJour { CasseCroute = true, Carburant = 40m }, new FraisJour { CasseCroute = true, Decoucher2Repas = true }], s);
        // Two casse-croûte at 8.87 make 17.74. Adding the 68.67 découcher gives 86.41 in
        // allowances, while fuel is totalled separately.
        Assert.Equal((2, 2 * 8.87m, 2 * 8.87m + 68.67m, 40m), (t.Nombre["CasseCroute"], t.Montant["CasseCroute"], t.TotalIndemnites, t.Carburant));
        Assert.Equal("Total période : 2 casse-croûte (17,74 €) · 1 découcher 2 repas (68,67 €) · TOTAL INDEMNITÉS 86,41 € · dépenses saisies 40,00 €", t.Resume());
        // An empty list still produces a summary, with "aucune indemnité" and a zero total.
        Assert.Equal("Total période : aucune indemnité · TOTAL INDEMNITÉS 0,00 €", FraisTotaux.Of([], s).Resume());
    }
}

public class ReportTests
{
    [Fact]
    public void EveryReportRendersToPdfAndPng()
    {
        var a = Cards.An(DddBuilder.Sample());
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lc-reports-" + Guid.NewGuid())).FullName;
        DateTime f = new(2026, 11, 1), t = new(2026, 11, 30);
        var docs = new Dictionary<string, ReportDoc>
        {
            ["recap"] = Reports.Recap(a, f, t), ["activite"] = Reports.ActiviteConducteur(a, f, t), ["detail"] = Reports.DetailActivite(a, f, t),
            ["kms"] = Reports.Kms(a, f, t), ["frais"] = Reports.Frais(a, f, t), ["infractions"] = Reports.InfractionsReport(a, f, t),
        };
        foreach (var (name, doc) in docs)
        {
            // SavePdf returns the page count, at least one for each report, and the file must open
            // with the %PDF signature.
            Assert.True(doc.SavePdf(Path.Combine(dir, name + ".pdf")) >= 1);
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(dir, name + ".pdf")));
            var png = doc.SavePng(Path.Combine(dir, name + ".png"), 1f, Palette.Of(Theme.DouxSombre));
            // SavePng returns the page file paths. The first file must begin with 0x89, the first
            // byte of the PNG signature.
            Assert.Equal(0x89, File.ReadAllBytes(png[0])[0]);
        }
        Reports.ExportCsv(a, f, t, Path.Combine(dir, "h.csv"));
        var csv = File.ReadAllLines(Path.Combine(dir, "h.csv"));
        // The CSV may start with a UTF-8 byte order mark, stripped before the header is checked.
        Assert.StartsWith("Date;Début;Fin;Conduite", csv[0].TrimStart('\uFEFF'));
        // One service row: local start and end, then durations in h:mm, vehicle and kilometres,
        // with fields separated by semicolons.
        Assert.Contains("02/11/2026;02/11/2026 21:00;03/11/2026 05:30;6h00;1h30;0h15;0h45;7h45;7h45;8h30;0h00;0h00;AB-123-CD;10000;15h30;carte;1;1;", csv);
        Assert.Contains("02/11/2026 21:00;02/11/2026 21:30;0h30;Travail;carte", csv);
    }
}

public class WeekChartTests
{
    [Fact]
    public void DayAndNightViews()
    {
        var a = Cards.An(Cards.Nights(new DateTime(2026, 3, 2), 1));
        var day = WeekChart.Build(a, new DateTime(2026, 3, 2), 2, false);
        var night = WeekChart.Build(a, new DateTime(2026, 3, 2), 2, true);
        // Day view cuts the service at midnight; night view (12h→12h) keeps it in one row.
        Assert.Equal(new DateTime(2026, 3, 3), day[0].Segs.Last().End);
        // The night view runs noon to noon, so the first row holds the whole 21:00–05:30 local
        // service.
        Assert.Equal((new DateTime(2026, 3, 2, 21, 0, 0), new DateTime(2026, 3, 3, 5, 30, 0)), (night[0].Segs.First(s => s.Act != Act.Repos).Start, night[0].Segs.Last(s => s.Act != Act.Repos).End));
        // The second row shows no summary, since that service belongs to the first row.
        Assert.Null(night[1].Summary);
        // Driving 4h45 plus work 3h00 is the 7h45 effective time, all of it at night, over an 8h30
        // span.
        Assert.Equal("Service 21h00 → 05h30 · Conduite 4h45 · Travail 3h00 · Effectif 7h45 · Nuit 7h45 · Ampl. 8h30 · C.C. max 2h30", night[0].Summary);
        Assert.True(WeekChart.Height(night, 900, 1f) > 2 * 50);
    }
}

public class UpdaterTests
{
    /// <summary>
    /// Answers every request from the first entry whose key prefixes the URL, and returns 404 when
    /// none matches.
    /// </summary>
    class Serve(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken c)
        {
            var hit = files.FirstOrDefault(f => r.RequestUri!.ToString().StartsWith(f.Key));
            return Task.FromResult(hit.Value is null ? new HttpResponseMessage(HttpStatusCode.NotFound) : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(hit.Value) });
        }
    }

    /// <summary>
    /// Builds a manifest JSON with the given channel, version, download address and hash, plus one
    /// news line.
    /// </summary>
    static string Manifest(string canal, string version, string sha, string url = "https://mises-a-jour.example/LecteurCarte.exe")
        => $"{{\"canal\":\"{canal}\",\"version\":\"{version}\",\"url\":\"{url}\",\"sha256\":\"{sha}\",\"nouveautes\":[\"x\"]}}";

    [Fact]
    public async Task FetchDownloadAndCheck()
    {
        var exe = Encoding.ASCII.GetBytes("MZ nouvelle version");
        // The expected hash is the file's SHA-256 in upper-case hex without separators.
        var sha = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(exe)).Replace("-", "");
        var http = new HttpClient(new Serve(new() { [Updater.ManifestUrl] = Encoding.UTF8.GetBytes(Manifest("partage", "v1.2", sha)), ["https://mises-a-jour.example/LecteurCarte.exe"] = exe }));
        var m = await Updater.FetchAsync(http);
        // "v1.2" with its leading v is accepted and must be newer than the running edition.
        // "1.2.0" against "1.2" is not newer, so a trailing zero compares equal.
        Assert.True(Updater.IsNewer(Edition.Version, m.Version));
        Assert.False(Updater.IsNewer("1.2.0", "1.2"));
        Assert.Equal(exe, File.ReadAllBytes(await Updater.DownloadAsync(m, http)));
        m.Sha256 = new string('0', 64);
        // A hash that no longer matches the downloaded bytes makes DownloadAsync throw.
        var err = await Assert.ThrowsAsync<Exception>(() => Updater.DownloadAsync(m, http));
        Assert.StartsWith("Fichier téléchargé corrompu", err.Message);

        var other = new HttpClient(new Serve(new() { [Updater.ManifestUrl] = Encoding.UTF8.GetBytes(Manifest("beta", "2.0", sha)) }));
        // The "partage" channel is accepted, and a "beta" manifest is refused.
        Assert.StartsWith("Mauvais canal", (await Assert.ThrowsAsync<Exception>(() => Updater.FetchAsync(other))).Message);
    }

    [Fact]
    public void ParseRefusesBadManifests()
    {
        var sha = new string('a', 64);
        // Each malformed field is refused with its own message: a non-HTTPS address, a hash that
        // is not 64 hex characters, and a version that is not numeric.
        Assert.Equal("Adresse de téléchargement invalide (HTTPS obligatoire)", Assert.Throws<Exception>(() => Updater.Parse(Manifest("partage", "2.0", sha, "http://x/y.exe"))).Message);
        Assert.Equal("Empreinte SHA-256 invalide", Assert.Throws<Exception>(() => Updater.Parse(Manifest("partage", "2.0", "abc"))).Message);
        Assert.Equal("Version invalide dans le manifeste", Assert.Throws<Exception>(() => Updater.Parse(Manifest("partage", "deux", sha))).Message);
        Assert.Equal("2.0", Updater.Parse(Manifest("partage", "2.0", sha)).Version);
    }
}

public class UserStoreTests
{
    [Fact]
    public void SaveThenLoadKeepsDataAndEnumsByName()
    {
        var path = Path.Combine(Path.GetTempPath(), "lc-store-" + Guid.NewGuid(), "donnees.json");
        var st = new UserStore();
        st.Parametres.Decoupage = SplitMode.Calendaire;
        st.ActivitesManuelles.Add(new ManualSegment { Start = new DateTime(2026, 3, 2, 8, 0, 0), End = new DateTime(2026, 3, 2, 9, 0, 0), Activite = Act.Dispo, Note = "panne" });
        st.Frais.Add(new FraisJour { Date = new DateTime(2026, 3, 2), Peage = 12.5m });
        st.Save(path);
        // Enums are written by name, so the file contains "Calendaire" rather than a number.
        Assert.Contains("\"Calendaire\"", File.ReadAllText(path));
        var back = UserStore.Load(path);
        Assert.Equal((SplitMode.Calendaire, Act.Dispo, "panne", 12.5m), (back.Parametres.Decoupage, back.ActivitesManuelles[0].Activite, back.ActivitesManuelles[0].Note, back.Frais[0].Peage));
        // A file that no longer parses is reported and kept, never read as an empty store.
        File.WriteAllText(path, "{ \"Parametres\": { \"Decoupage\": \"PasUnMode\" } }");
        // An unknown enum name makes Load throw a JsonException, and the file is left untouched.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => UserStore.Load(path));
        Assert.Contains("PasUnMode", File.ReadAllText(path));
        // A missing file loads as an empty store instead of throwing.
        Assert.Empty(UserStore.Load(path + ".absent").Archives);
    }
}
