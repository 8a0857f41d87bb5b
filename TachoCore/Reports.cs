/*
 * Builds the driver report documents from an Analyzer: an hours recap with pay lines, a per-day
 * activity timeline, a weekly service detail, daily kilometres, road expenses and infringements.
 * It also writes a CSV export of services and timeline segments. Each report creates a new
 * ReportDoc, usually writes the common header, and collects rows as (cells, colour, bold) tuples
 * that go to ReportDoc.Table in one call. Week and period totals come from Analyzer.Sum. Colour
 * shows origin: yellow for added days and day codes, red for corrected days (or découcher days in
 * the expenses list), grey for weekly totals and blue for period totals. No state is shared
 * between calls.
 */
using System.Text;
using SkiaSharp;

namespace TachoCore;

public static class Reports
{
    /// <summary>
    /// Maps a pay line's colour name to a palette colour: both "yellow" and "yellow2" give Yellow,
    /// and any other name falls through the discard arm to White.
    /// </summary>
    static SKColor C(string c) => c switch { "yellow" or "yellow2" => ReportDoc.Yellow, "red" => ReportDoc.Red, "blue" => ReportDoc.Blue, "grey" => ReportDoc.Grey, _ => ReportDoc.White };

    /// <summary>
    /// Prefers the name saved in settings unless it is blank or whitespace, then the card holder's
    /// full name, and ends with an empty string when there is no card.
    /// </summary>
    static string Name(Analyzer a) => !string.IsNullOrWhiteSpace(a.S.NomConducteur) ? a.S.NomConducteur : a.Card?.FullName ?? "";

    /// <summary>
    /// The "rapport au" date is today's date from DateTime.Now, not a date of the period; the
    /// period itself is printed on the next lines.
    /// </summary>
    static void Header(ReportDoc d, Analyzer a, string title, DateTime from, DateTime to)
    {
        d.Text("Lecteur Carte — Atelier Nordval", 8);
        d.Title(title, 15);
        d.Text($"rapport au {DateTime.Now:dd/MM/yyyy}", 9, false, true);
        d.Space(4);
        d.Text("Conducteur : " + Name(a), 10);
        d.Text($"Période : {from:dd/MM/yy} - {to:dd/MM/yy}", 10);
        d.Space(6);
    }

    /// <summary>
    /// Order of the ten cells: three text cells, then conduite, travail, dispo, repos, effectif,
    /// nuit and amplitude, each formatted with Fmt.H; Recap's table header must keep this order.
    /// </summary>
    static string[] Row(string date, string deb, string fin, double c, double t, double di, double r, double e, double n, double am) =>
        [date, deb, fin, Fmt.H(c), Fmt.H(t), Fmt.H(di), Fmt.H(r), Fmt.H(e), Fmt.H(n), Fmt.H(am)];

    /// <summary>Calcul des heures conducteur: weeks, days, code journée, totals and rates. Landscape.</summary>
    public static ReportDoc Recap(Analyzer a, DateTime from, DateTime to)
    {
        var doc = new ReportDoc { Landscape = true, Margin = 24 };
        doc.Title($"Calcul des heures conducteur — {Name(a)} — {from:dd/MM} au {to:dd/MM/yyyy}", 13);
        doc.Text($"rapport au {DateTime.Now:dd/MM/yyyy} — Lecteur Carte, Atelier Nordval", 8, false, true);

        var services = a.ServicesIn(from, to);
        var rows = new List<(string[] cells, SKColor color, bool bold)>();
        // Day codes are filtered on the date part only, with both ends inclusive, so a code dated
        // on the last day at any hour is kept.
        var days = a.Store.CodesJournee.Where(c => c.Date.Date >= from.Date && c.Date.Date <= to.Date).ToList();

        // weeks containing services or day codes
        var weeks = services.Select(s => Analyzer.WeekStart(s.Date)).Concat(days.Select(c => Analyzer.WeekStart(c.Date)))
            .Distinct().OrderBy(x => x).ToList();
        // These flags record whether any yellow or red row was written, so that each colour's
        // legend line below is printed only when that colour appears.
        bool usedYellow = false, usedRed = false;

        foreach (var week in weeks)
        {
            // Only services feed the weekly total, so a week with nothing but day codes still gets
            // a total row, filled from an empty list.
            var ws = services.Where(s => Analyzer.WeekStart(s.Date) == week).ToList();
            // list days of the week in chronological order (services and code-only days mixed)
            foreach (var item in ws.Select(s => (d: s.Start, o: (object)s)).Concat(days.Where(c => Analyzer.WeekStart(c.Date) == week).Select(c => (d: c.Date, o: (object)c))).OrderBy(x => x.d))
            {
                // Services are ordered by their Start time and day codes by their Date, so a code
                // dated at midnight comes before a service starting later that same day.
                if (item.o is Service s)
                {
                    string label = s.Date.ToString("ddd dd/MM", Fmt.Fr); SKColor col = ReportDoc.White;
                    // AllManual is tested first, so a fully added service is labelled "(ajouté)"
                    // in yellow and never also "(corrigé)".
                    if (s.AllManual) { label += " (ajouté)"; col = ReportDoc.Yellow; usedYellow = true; }
                    else if (s.HasManual) { label += " (corrigé)"; col = ReportDoc.Red; usedRed = true; }
                    // The public-holiday suffix is added on top of either label and does not
                    // change the row colour.
                    if (Holidays.Name(s.Date) != null) label += " — férié";
                    rows.Add((Row(label, Fmt.HH(s.Start), Fmt.HH(s.End), s.Conduite, s.Travail, s.Dispo, s.Repos, s.Effectif, s.Nuit, s.Amplitude), col, false));
                }
                else if (item.o is DayCode c)
                {
                    // Takes the first catalogue entry with the same code; when its Libelle is
                    // null, the raw code is used as the text.
                    string label = UserStore.DayCodes.FirstOrDefault(x => x.Code == c.Code).Libelle ?? c.Code;
                    // A day-code row puts its text in the "Début" column and leaves every duration
                    // cell empty.
                    rows.Add(([c.Date.ToString("ddd dd/MM", Fmt.Fr) + " (" + c.Code + ")", label, "", "", "", "", "", "", "", ""], ReportDoc.Yellow, false));
                    usedYellow = true;
                }
            }
            var wt = a.Sum(ws, "");
            // The label covers seven days from the week start: a week starting 03/03 reads "Total
            // semaine 03/03–09/03".
            rows.Add((Row($"Total semaine {week:dd/MM}–{week.AddDays(6):dd/MM}", "", "", wt.Conduite, wt.Travail, wt.Dispo, wt.Repos, wt.Effectif, wt.Nuit, wt.Amplitude), ReportDoc.Grey, true));
        }

        // The period total is computed again over all services instead of adding the weekly rows;
        // both read the same services list.
        var t = a.Sum(services, "");
        rows.Add((Row($"TOTAL RÉEL {from:dd/MM}–{to:dd/MM}", "", "", t.Conduite, t.Travail, t.Dispo, t.Repos, t.Effectif, t.Nuit, t.Amplitude), ReportDoc.Blue, true));

        // Ten relative column widths, one for each header and for each cell that Row produces.
        doc.Table([2.1f, .8f, .8f, .9f, .9f, .9f, .9f, 1f, .9f, 1f],
            ["Date", "Début", "Fin", "Conduite", "Travail", "Dispo", "Repos", "Tr. effectif", "Nuit", "Amplitude"], rows, 8.2f);
        doc.Space(6);

        // pay-line recap
        var pr = PayCalc.Compute(a, services);
        // Each pay line brings its own colour name, which C turns into a row colour; amounts go
        // through Fmt.Eur and quantity and rate are shown as given.
        var prRows = pr.Lines.Select(l => (new[] { l.Ligne, l.Quantite, l.Taux, Fmt.Eur(l.Montant) }, C(l.Color), false)).ToList();
        prRows.Add((new[] { "TOTAL", "", "", Fmt.Eur(pr.Total) }, ReportDoc.Grey, true));
        doc.Table([4, 1.3f, 1.6f, 1.3f], ["Ligne", "Quantité", "Taux", "Montant"], prRows, 8.2f, .9f);

        var sb = new StringBuilder();
        if (usedYellow) sb.AppendLine("En jaune : journées ajoutées à la main (non enregistrées sur la carte) ou codes journée.");
        if (usedRed) sb.AppendLine("En rouge : journées corrigées à la main. Les données d'origine de la carte ne sont jamais modifiées.");
        // The night window and the splitting mode are read from the current settings, so the
        // legend always matches the settings used when the report was built.
        sb.AppendLine($"Tr. effectif = conduite + travail + disponibilité (temps de service). Nuit comptée de {a.S.NightStart} à {a.S.NightEnd} (travail effectif uniquement). Découpage {(a.S.Decoupage == SplitMode.AuVoyage ? "au voyage (service de nuit daté du jour de début)" : "calendaire")}.");
        sb.AppendLine($"Heures sup calculées par {a.S.Mode.ToString().ToLower()} sur les services de la période ; les lignes HS ne montrent que la majoration (la base est comptée dans « heures de base »).");
        sb.AppendLine("Frais : avenant n°81 du 2/12/2025 (CCN transports routiers), applicable au 1/1/2026. Montants bruts indicatifs ; les primes sont souvent payées avec un mois de décalage.");
        doc.Text(sb.ToString().TrimEnd(), 8);
        return doc;
    }

    /// <summary>Daily activity of a driver: timeline per day and daily totals.</summary>
    public static ReportDoc ActiviteConducteur(Analyzer a, DateTime from, DateTime to)
    {
        var doc = new ReportDoc();
        Header(doc, a, $"Activité de {Name(a)} du {from:dd/MM/yyyy} au {to:dd/MM/yyyy}", from, to);
        // Walks every calendar day from the start to the end date inclusive, so days without
        // activity still get a band and a table.
        for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            // Clip keeps the segments that overlap [day, day+1) and cuts their ends to those
            // bounds, so a shift that crosses midnight appears on both days.
            var segs = Clip(a.Timeline, day, day.AddDays(1));
            var hol = Holidays.Name(day);
            doc.Band($"Journée du {day:dd/MM/yy}" + (hol != null ? " — " + hol : "") + (day.DayOfWeek == DayOfWeek.Sunday ? " — dimanche" : ""), 10);
            // A segment clipped at the next midnight would print as "00:00" with HH:mm, so it is
            // shown as "24:00"; the duration text gets spaces around each "h".
            var rows = segs.Select(s => (new[] { s.Start.ToString("HH:mm"), s.End == day.AddDays(1) ? "24:00" : s.End.ToString("HH:mm"), Fmt.H(s.Min).Replace("h", " h "), Codes.ActName(s.Act) + (s.Manual ? " (manuel)" : "") + (s.CardOut ? " (carte retirée)" : "") },
                s.Manual ? ReportDoc.Yellow : ReportDoc.White, false)).ToList();
            // With no segment that day, one placeholder row covers the full 24 hours as unknown.
            if (rows.Count == 0) rows.Add((["00:00", "24:00", "24 h 00", "Inconnu (pas de données)"], ReportDoc.White, false));
            doc.Table([1, 1, 1, 1.6f], ["Début", "Fin", "Durée", "Activité"], rows, 8.5f, .7f);
            // daily activity totals
            double r = segs.Where(x => x.Act == Act.Repos).Sum(x => x.Min), d = segs.Where(x => x.Act == Act.Dispo).Sum(x => x.Min), tr = segs.Where(x => x.Act == Act.Travail).Sum(x => x.Min), c = segs.Where(x => x.Act == Act.Conduite).Sum(x => x.Min);
            // Unknown time is whatever the four activities leave of 1440 minutes: for R 600, T
            // 120, C 540 and D 0 it gives 180, shown as 3 hours; negative results are shown as
            // zero.
            double inc = 1440 - r - d - tr - c;
            // The totals are written as the header cells of a table with no rows.
            doc.Table([1.6f, 1, 1, 1, 1, 1], ["Total journalier", "R : " + Fmt.H(r), "D : " + Fmt.H(d), "T : " + Fmt.H(tr), "C : " + Fmt.H(c), "I : " + Fmt.H(Math.Max(0, inc))],
                [], 8.5f);
            doc.Space(6);
        }
        return doc;
    }

    /// <summary>Period clipping of timeline segments (a day is defined 00h–24h).</summary>
    public static List<Segment> Clip(List<Segment> tl, DateTime a, DateTime b) =>
        tl.Where(s => s.End > a && s.Start < b).Select(s => new Segment { Start = s.Start < a ? a : s.Start, End = s.End > b ? b : s.End, Act = s.Act, Manual = s.Manual, CardOut = s.CardOut }).ToList();

    /// <summary>Week-by-week service detail with distances and following rest (landscape).</summary>
    public static ReportDoc DetailActivite(Analyzer a, DateTime from, DateTime to)
    {
        var doc = new ReportDoc { Landscape = true };
        Header(doc, a, "DÉTAIL ACTIVITÉ CONDUCTEUR", from, to);
        var services = a.ServicesIn(from, to);
        var rows = new List<(string[] cells, SKColor color, bool bold)>();
        // GroupBy keeps the order in which services first appear, so weeks follow the order
        // returned by ServicesIn.
        foreach (var week in services.GroupBy(s => Analyzer.WeekStart(s.Date)))
        {
            foreach (var s in week)
                rows.Add(([s.Date.ToString("ddd dd/MM/yy", Fmt.Fr), Fmt.HH(s.Start), Fmt.HH(s.End), Fmt.H(s.Amplitude), Fmt.H(s.Conduite), Fmt.H(s.Travail), Fmt.H(s.Dispo), Fmt.H(s.Repos), Fmt.H(s.Effectif), Fmt.H(s.Nuit), s.Vehicule, s.Km > 0 ? s.Km.ToString("0") : "", s.RestAfter is { } rr ? Fmt.H(rr) : ""],
                    s.AllManual ? ReportDoc.Yellow : (s.HasManual ? ReportDoc.Red : ReportDoc.White), false));
            var t = a.Sum(week, "");
            // Thirteen cells in the same order as the headers; the "Pauses" column holds the Repos
            // value.
            rows.Add((["Total hebdo", "", "", Fmt.H(t.Amplitude), Fmt.H(t.Conduite), Fmt.H(t.Travail), Fmt.H(t.Dispo), Fmt.H(t.Repos), Fmt.H(t.Effectif), Fmt.H(t.Nuit), "", t.Km.ToString("0"), ""], ReportDoc.Grey, true));
        }
        var tot = a.Sum(services, "");
        rows.Add((["TOTAL", "", "", Fmt.H(tot.Amplitude), Fmt.H(tot.Conduite), Fmt.H(tot.Travail), Fmt.H(tot.Dispo), Fmt.H(tot.Repos), Fmt.H(tot.Effectif), Fmt.H(tot.Nuit), "", tot.Km.ToString("0"), ""], ReportDoc.Blue, true));
        doc.Table([1.5f, .8f, .8f, .9f, .9f, .9f, .8f, .8f, .9f, .8f, 1.2f, .7f, .9f],
            ["Date", "Début", "Fin", "Amplitude", "Conduite", "Travail", "Dispo", "Pauses", "Tr. effectif", "Nuit", "Véhicule", "Km", "Repos suivant"], rows, 8);
        return doc;
    }

    /// <summary>Daily distances of the driver from the card.</summary>
    public static ReportDoc Kms(Analyzer a, DateTime from, DateTime to)
    {
        var doc = new ReportDoc();
        Header(doc, a, "KMS CONDUCTEUR - DÉTAIL JOURNALIER", from, to);
        // Distances come from the card's day records, not from services, so manually added
        // services add no kilometres.
        var km = KmPerDay(a);
        var rows = new List<(string[] cells, SKColor color, bool bold)>();
        int weekKm = 0, total = 0;
        for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            // TryGetValue leaves k at 0 for a day with no card record, so such days show 0 and
            // still count in the totals.
            km.TryGetValue(day, out int k); weekKm += k; total += k;
            rows.Add(([day.ToString("dd/MM/yyyy"), $"{k}"], ReportDoc.White, false));
            // A weekly total is written after each Sunday and after the last day, so partial first
            // and last weeks get their own totals: Wednesday to next Tuesday gives one total after
            // Sunday and one after Tuesday.
            if (day.DayOfWeek == DayOfWeek.Sunday || day == to.Date)
            {
                rows.Add((["Total hebdo", $"{weekKm}"], ReportDoc.Grey, true));
                weekKm = 0;
            }
        }
        rows.Add((["TOTAL", $"{total}"], ReportDoc.Blue, true));
        doc.Table([2, 1], ["Date", "Km"], rows, 9, .5f);
        return doc;
    }

    public static Dictionary<DateTime, int> KmPerDay(Analyzer a)
    {
        var d = new Dictionary<DateTime, int>();
        // Without a card, the dictionary is empty and every day reads 0.
        if (a.Card == null) return d;
        // Card days are keyed on their UTC date, and records sharing a date are added together.
        foreach (var day in a.Card.Days) { var k = day.DateUtc.Date; d[k] = (d.TryGetValue(k, out int v) ? v : 0) + day.DistanceKm; }
        return d;
    }

    /// <summary>Daily list of road expenses: meals, découchers and costs.</summary>
    public static ReportDoc Frais(Analyzer a, DateTime from, DateTime to)
    {
        // Two decimals with French formatting, so a comma is the decimal separator.
        static string N(decimal v) => v.ToString("0.00", Fmt.Fr);

        var doc = new ReportDoc { Landscape = true };
        Header(doc, a, "LISTE DES FRAIS", from, to);
        var rows = new List<(string[] cells, SKColor color, bool bold)>();
        int nRu = 0, nCc = 0, nPd = 0, nMidi = 0, nSoir = 0, nDec = 0;
        decimal tF = 0, tC = 0, tP = 0, tD = 0;
        for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            // Looks through all services, not only those in the period, and matches the service
            // Date exactly against midnight of the day.
            var s = a.Services.FirstOrDefault(x => x.Date == day);
            // the manually saved daily set takes precedence over the computed one
            var f = a.Store.Frais.FirstOrDefault(x => x.Date.Date == day);
            // Order of precedence: the saved set, then the set computed from the day's service,
            // then an empty set for a day with no service.
            if (f == null) { if (s == null) f = new FraisJour { Date = day }; else f = a.FraisFor(s); }
            // Either découcher flag marks the day; if both are set, the cell shows "X (2R)".
            bool dec = f.Decoucher1Repas || f.Decoucher2Repas;
            // A day with both single-meal flags still counts once in the R.U. total.
            nRu += f.RepasUnique || f.RepasUniqueNuit ? 1 : 0;
            nCc += f.CasseCroute ? 1 : 0; nPd += f.PetitDejeuner ? 1 : 0; nMidi += f.RepasMidi ? 1 : 0; nSoir += f.RepasSoir ? 1 : 0; nDec += dec ? 1 : 0;
            tF += f.FraisReels; tC += f.Carburant; tP += f.Peage; tD += f.Divers;
            rows.Add(([day.ToString("dd/MM/yyyy"), X(f.RepasUnique || f.RepasUniqueNuit), X(f.CasseCroute), X(f.PetitDejeuner), X(f.RepasMidi), X(f.RepasSoir),
                       dec ? (f.Decoucher2Repas ? "X (2R)" : "X (1R)") : "", N(f.FraisReels), N(f.Carburant), N(f.Peage), N(f.Divers)],
                       dec ? ReportDoc.Red : ReportDoc.White, false));
        }
        static string X(bool b) => b ? "X" : "";
        rows.Add((["TOTAL", nRu.ToString(), nCc.ToString(), nPd.ToString(), nMidi.ToString(), nSoir.ToString(), nDec.ToString(), N(tF), N(tC), N(tP), N(tD)], ReportDoc.Grey, true));
        doc.Table([1.4f, .7f, .7f, .7f, .7f, .7f, .8f, .8f, .8f, .8f, .8f],
            ["Date", "R.U.", "C.C.", "P.Déj.", "R. Midi", "R. Soir", "Déc.", "Frais", "Carb.", "Péage", "Divers"], rows, 8);
        // grands déplacements
        var auto = new List<string>();
        // This second pass writes only notes. A saved découcher gives a "saisi à la main" line, a
        // computed note is used only when nothing is saved, and a saved set without a découcher
        // writes no line.
        for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            var s = a.Services.FirstOrDefault(x => x.Date == day); if (s == null) continue;
            var saved = a.Store.Frais.FirstOrDefault(x => x.Date.Date == day);
            if (saved?.Decoucher1Repas == true || saved?.Decoucher2Repas == true) auto.Add($"{day:dd/MM} : découcher saisi à la main.");
            else if (saved == null) { var m = a.FraisFor(s).Note; if (m != null && m.Length > 0) auto.Add($"{day:dd/MM} : {m}."); }
        }
        // The notes block is added only when at least one day produced a line.
        if (auto.Count > 0) doc.Text("Découchers (grand déplacement, avenant 81) :\n" + string.Join("\n", auto), 8, true);
        doc.Text("R.U. = repas unique ; C.C. = casse-croûte ; P.Déj. = petit-déjeuner / indemnité spéciale ; Déc. = découcher (grand déplacement, 1 ou 2 repas). Cases cochées automatiquement selon les services de nuit, modifiables dans « Frais de route ».", 8);
        return doc;
    }

    /// <summary>List of infringements detected over the period.</summary>
    public static ReportDoc InfractionsReport(Analyzer a, DateTime from, DateTime to)
    {
        var doc = new ReportDoc { Landscape = true };
        Header(doc, a, "LISTE DES INFRACTIONS", from, to);
        var list = InfractionChecker.Check(a, from, to);
        var rows = list.Select(i => (new[] { i.Start.ToString("dd/MM/yy HH:mm"), i.End.ToString("dd/MM/yy HH:mm"), i.Nature, Fmt.H(i.DureeMin), i.Gravite },
            i.Gravite == "Infraction" ? ReportDoc.Red : (i.Gravite == "Avertissement" ? ReportDoc.Yellow : ReportDoc.White), false)).ToList();
        // An empty result still gives a single row that states no infringement was found.
        if (rows.Count == 0) rows.Add((["", "", "Aucune infraction détectée sur la période", "", ""], ReportDoc.White, false));
        doc.Table([1.2f, 1.2f, 4, .8f, 1], ["Début", "Fin", "Nature", "Dépassement", "Gravité"], rows, 8.5f);
        doc.Text("Contrôle indicatif : règlement (CE) 561/2006 et code des transports (France). Le repos journalier fractionné (3h + 9h), les dérogations et le travail en équipage ne sont pas tous pris en compte.", 8);
        return doc;
    }

    public static void ExportCsv(Analyzer a, DateTime from, DateTime to, string path)
    {
        var sb = new StringBuilder();
        // Nineteen semicolon-separated columns; every data row below must keep this order.
        sb.AppendLine("Date;Début;Fin;Conduite;Travail;Dispo;Repos;Travail effectif;Nuit;Amplitude;Dimanche;Férié;Véhicule;Km;Repos suivant;Origine;Casse-croûte;Petit-déj;Découcher");
        foreach (var s in a.ServicesIn(from, to))
        {
            // The expense flags here are always computed from the service, so sets saved in
            // Store.Frais are not read by this export.
            var f = a.FraisFor(s);
            // The Férié column adds the public-holiday and 1 May minutes into a single duration,
            // and the Origine column uses the same AllManual-before-HasManual order as the
            // reports.
            sb.AppendLine(string.Join(";", [s.Date.ToString("dd/MM/yyyy"), s.Start.ToString("dd/MM/yyyy HH:mm"), s.End.ToString("dd/MM/yyyy HH:mm"),
                Fmt.H(s.Conduite), Fmt.H(s.Travail), Fmt.H(s.Dispo), Fmt.H(s.Repos), Fmt.H(s.Effectif), Fmt.H(s.Nuit), Fmt.H(s.Amplitude), Fmt.H(s.Dimanche), Fmt.H(s.Ferie + s.PremierMai),
                s.Vehicule, s.Km.ToString("0"), s.RestAfter is { } rr ? Fmt.H(rr) : "", s.AllManual ? "ajouté" : (s.HasManual ? "corrigé" : "carte"),
                f.CasseCroute ? 1 : 0, f.PetitDejeuner ? 1 : 0, f.Decoucher2Repas ? "2 repas" : (f.Decoucher1Repas ? "1 repas" : "")]));
        }
        sb.AppendLine();
        sb.AppendLine("Segments d'activité");
        sb.AppendLine("Début;Fin;Durée;Activité;Origine");
        // A segment is kept when its dates overlap the period and is written whole, without
        // clipping at the period bounds.
        foreach (var x in a.Timeline.Where(x => x.End.Date >= from.Date && x.Start.Date <= to.Date))
            sb.AppendLine($"{x.Start:dd/MM/yyyy HH:mm};{x.End:dd/MM/yyyy HH:mm};{Fmt.H(x.Min)};{Codes.ActName(x.Act)};{(x.Manual ? "manuel" : (x.CardOut ? "carte retirée" : "carte"))}");
        // Overwrites the file at path, and UTF8Encoding(true) writes a byte-order mark so that
        // programs reading the file can detect UTF-8 for the accented headers.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }
}
