using SkiaSharp;

namespace TachoCore;

/// Chronogramme d'une journée de 24 h — partagé par l'export (SkiaSharp)
/// et la fenêtre agrandie.
///
/// Mode jour   : la journée civile 00→24 ; la ligne résume le service
///               dont la prise de service est ce jour-là.
/// Mode nuit   : le quart 12 h→12 h. Le service nocturne (21 h→06 h),
///               même coupé par minuit, apparaît en entier car on
///               retient le premier service qui démarre dans le quart.
/// En mode nuit, sans jour férié le jour même, on affiche celui du
/// lendemain : ligne « lendemain : <nom du férié> ».
public static class WeekChart
{
    public static readonly SKColor CConduite = SKColor.Parse("#e8553e"),
                                   CTravail = SKColor.Parse("#3d8fe0"),
                                   CDispo   = SKColor.Parse("#f0c63c"),
                                   CRepos   = SKColor.Parse("#4caf50"),
                                   CManuel  = SKColor.Parse("#b07be6");

    /// <summary>Colonne nom+heure, avant les graduations.</summary>
    public const float LeftCol = 112;

    public const float Top = 6;
    public const float Ticks = 15;
    public const float Bar = 22;
    public const float Gap = 7;
    public const float Line = 19;
    public const float Bottom = 10;
    public const float LegendH = 30;

    /// <summary>Légende partagée avec la fenêtre agrandie.</summary>
    private static readonly (string Txt, SKColor C, int Kind)[] LegendItems =
    {
        ("Conduite", CConduite, 0),
        ("Travail", CTravail, 0),
        ("Disponibilité", CDispo, 0),
        ("Repos (trait vert)", CRepos, 1),
        ("Saisie manuelle (hachures violettes)", CManuel, 2),
        ("Heures de nuit 21h–6h", SKColors.Empty, 3),
    };

    public static List<ChartDay> Build(Analyzer a, DateTime first, int days, bool night)
    {
        static Service? Covering(Analyzer a, DateTime from, DateTime to)
            => a.Services.FirstOrDefault(s => s.Start >= from && s.Start < to);

        var list = new List<ChartDay>();
        for (int d = 0; d < days; d++)
        {
            DateTime day = first.Date.AddDays(d);
            // In night mode the window runs noon to noon, so a service starting at 21:00 and
            // ending after midnight stays inside one row; day mode runs midnight to midnight.
            DateTime from = night ? day.AddHours(12) : day, to = from.AddDays(1);
            var segs    = Reports.Clip(a.Timeline, from, to);
            // En nuit, à défaut de férié le jour même, celui du lendemain
            // est affiché précédé de « lendemain : ».
            string? hol = Holidays.Name(day) ?? (night ? Holidays.Name(day.AddDays(1)) is { } h ? "lendemain : " + h : null : null);
            // Night mode takes the first service whose start falls inside the window, so a service
            // begun the evening before noon of the next day is never counted twice; day mode
            // matches on the service date.
            Service? sv = night ? Covering(a, from, to) : a.Services.FirstOrDefault(s => s.Date == day);
            list.Add(new ChartDay { Day = day, From = from, To = to, Segs = segs,
                Holiday = hol, Summary = sv is null ? null : Summary(sv) });
        }
        return list;
    }

    /// Ligne de résumé d'un service.
    public static string Summary(Service sv)
    {
        // run is the driving total since the last rest of at least 45 min; shorter rests do not
        // reset it, and work or availability neither add nor reset. Example: 120 min driving, 30
        // min rest, 90 min driving gives 210.
        double maxCc = 0, run = 0;
        foreach (var g in sv.Segs)
            if (g.Act == Act.Conduite)    { run += g.Min; maxCc = Math.Max(maxCc, run); }
            else if (g.Act == Act.Repos && g.Min >= 45) run = 0;

        var parts = new List<string>
        {
            "Service " + Fmt.HH(sv.Start) + " → " + Fmt.HH(sv.End),
            "Conduite " + Fmt.H(sv.Conduite),
            "Travail "  + Fmt.H(sv.Travail),
        };
        if (sv.Dispo > 0) parts.Add("Dispo " + Fmt.H(sv.Dispo));
        parts.Add("Effectif " + Fmt.H(sv.Effectif));
        parts.Add("Nuit "     + Fmt.H(sv.Nuit));
        parts.Add("Ampl. "    + Fmt.H(sv.Amplitude));
        parts.Add("C.C. max " + Fmt.H(maxCc));
        // Only a following rest under 660 min (11 h) is reported: below 540 min (9 h) it is
        // flagged as under 9h, from 540 to 659 as reduced.
        if (sv.RestAfter is { } ra && ra < 660)
            parts.Add(ra < 540 ? $"Repos suivant {Fmt.H(ra)} (< 9h)"
                               : $"Repos suivant {Fmt.H(ra)} (réduit)");
        if (sv.HasManual) parts.Add(sv.AllManual ? "journée ajoutée" : "saisie manuelle");
        return string.Join(" · ", parts);
    }

    /// Police garantie : Segoe UI n'est pas toujours résolue par fontconfig
    /// (→ rectangles vides dans l'export). On essaie Segoe UI, Arial,
    /// DejaVu Sans puis Liberation Sans, sinon la police par défaut.
    private static SKTypeface? face;
    private static SKTypeface? bold;

    private static SKTypeface Face(bool b)
    {
        if (face is null)
        {
            foreach (var n in new[] { "Segoe UI", "Arial", "DejaVu Sans", "Liberation Sans" })
            {
                var f = SKTypeface.FromFamilyName(n);
                // The family name is compared because a lookup can fall back to another font; only
                // an exact match is kept, otherwise the next candidate is tried.
                if (f is not null && f.FamilyName == n) { face = f; bold = SKTypeface.FromFamilyName(n, SKFontStyle.Bold); break; }
            }
            // If no candidate matched, the default typeface and the default bold are used, so Face
            // never returns null after the first call.
            face ??= SKTypeface.Default;
            bold ??= SKTypeface.FromFamilyName(null, SKFontStyle.Bold);
        }
        return b ? bold : face;
    }

    private static SKPaint Txt(float size, SKColor c, bool b = false) =>
        new() { Typeface = Face(b), TextSize = size, Color = c, IsAntialias = true };

    /// Découpe en pixels avec le texte réellement peint (une fonte de
    /// secours rend autrement qu'une estimation au nombre de caractères).
    private static List<string> Wrap(string text, SKPaint p, float maxW)
    {
        var lines = new List<string>();
        // An empty or null summary yields no lines, which Draw shows as the no-service text.
        if (string.IsNullOrEmpty(text)) return lines;
        const string sep = " · ";
        string line = "";
        foreach (var piece in text.Split(sep))
        {
            string t = line.Length == 0 ? piece : line + sep + piece;
            // A piece is never split: a single piece wider than maxW still goes on its own line,
            // and a new line starts only when one already holds text.
            if (line.Length > 0 && p.MeasureText(t) > maxW) { lines.Add(line); line = piece; }
            else line = t;
        }
        lines.Add(line);
        return lines;
    }

    /// Hauteur d'une ligne de jour (graduations + bande + résumé), à l'échelle s.
    private static float RowHeight(ChartDay d, float width, float s)
    {
        using var p = Txt(13f * s, SKColors.Black);
        // Must wrap with the same size and width as Draw (13 px at scale s, band width) or the row
        // height will not match the painted lines; at least one line is reserved for the
        // no-service text.
        int lines = Math.Max(1, Wrap(d.Summary, p, width - LeftCol * s - 8 * s).Count);
        // Top, Ticks, Bar and Gap (50) cover the space above the summary; each summary line adds
        // Line. Example at s=1 with two lines: 50 + 38 + 10 = 98.
        return (Top + Ticks + Bar + Gap + lines * Line + Bottom) * s;
    }

    private static float LegendHeight(float width, float s)
    {
        using var p = Txt(13f * s, SKColors.Black);
        float x = 4 * s; int rows = 1;
        foreach (var (txt, _, _) in LegendItems)
        {
            float cw = 42 * s + p.MeasureText(txt);
            // Same flow as the legend drawing in Draw (rows start at 4*s), each item taking 42*s plus
            // its text width, so the reserved height matches the rows painted there.
            if (x > 4 * s && x + cw > width) { rows++; x = 4 * s; }
            x += cw;
        }
        return rows * LegendH * s;
    }

    /// <summary>
    /// The 4*s adds a small margin below the last day.
    /// </summary>
    public static float Height(List<ChartDay> days, float width, float s, bool legend = true) =>
        (legend ? LegendHeight(width, s) : 0f) + days.Sum(d => RowHeight(d, width, s)) + 4 * s;

    /// Dessine à l'échelle s. legend=false retire la bande de légende.
    public static void Draw(SKCanvas c, List<ChartDay> days, float width,
        float s, bool night, Palette pal, Settings st, bool legend = true)
    {
        static SKColor H(string s) => SKColor.Parse(s);
        pal ??= Palette.Of(Theme.ClairClassique);
        var bg = H(pal.Bg); var surf = H(pal.Surface); var fg = H(pal.Fg);
        var dim = H(pal.Dim); var line = H(pal.Line); var night_c = H(pal.Night); var bad = H(pal.Bad);
        c.Clear(bg);
        float y0 = 0;
        using var small = Txt(11 * s, dim);
        using var ticks = Txt(13 * s, fg);
        using var day = Txt(14 * s, fg, true);
        using var hol = Txt(11 * s, bad);
        using var grid = new SKPaint { Color = line, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1, s), IsAntialias = false };
        using var tick = new SKPaint { Color = line.WithAlpha(110), StrokeWidth = 1 };

        if (legend)
        {
            float x = 4 * s, rowY = 0;
            foreach (var (txt, col, kind) in LegendItems)
            {
                float cw = 42 * s + ticks.MeasureText(txt);
                // Wraps to a new legend row when the item would pass the width, except for the
                // first item of a row.
                if (x > 4 * s && x + cw > width) { x = 4 * s; rowY += LegendH * s; }
                var box = new SKRect(x, rowY + 9 * s, x + Bar * s, rowY + 21 * s);
                switch (kind)
                {
                    case 0:
                        using (var p = new SKPaint { Color = col })
                            c.DrawRect(box, p);
                        break;
                    case 1:
                        using (var p = new SKPaint { Color = col })
                            c.DrawRect(new SKRect(box.Left, box.Bottom - 4 * s, box.Right, box.Bottom), p);
                        break;
                    case 2: Hatch(c, box, s); break;
                    default:
                        using (var p = new SKPaint { Color = night_c })
                            c.DrawRect(box, p);
                        c.DrawRect(box, grid);
                        break;
                }
                c.DrawText(txt, x + 28 * s, rowY + 20 * s, ticks);
                x += cw;
            }
            // Rows start below the measured legend height so they never overlap the legend.
            y0 = LegendHeight(width, s);
        }

        // Without settings, night hours default to 21 h to 6 h.
        var nFrom = st?.NightStartTs.TotalHours ?? 21;
        var nTo   = st?.NightEndTs.TotalHours   ?? 6;

        foreach (var d in days)
        {
            float rowH = RowHeight(d, width, s);
            float left = LeftCol * s, right = width - 8 * s, W = right - left;
            float X(DateTime t) => left + W * (float)((t - d.From).TotalHours / 24.0);
            c.DrawLine(0, y0 + rowH - 1, width, y0 + rowH - 1, tick); // filet entre jours

            // Entête du jour : "lun. 16/06" / "→ mar. 17/06".
            string dl = d.Day.ToString("ddd dd/MM", Fmt.Fr);
            c.DrawText(dl, 6 * s, y0 + 39 * s, day);
            if (night)
                c.DrawText("→ " + d.Day.AddDays(1).ToString("ddd dd/MM", Fmt.Fr), 6 * s, y0 + 55 * s, small);
            if (d.Holiday is { } hol2)
                c.DrawText(hol2, 6 * s, y0 + (43 + (night ? 26 : 12)) * s, hol);

            float top = y0 + (Top + Ticks) * s, bandH = Bar * s;
            var band = new SKRect(left, top, right, top + bandH);
            using (var p = new SKPaint { Color = surf }) c.DrawRect(band, p);

            // Plages de nuit 21h–06h (présentes le jour avant, le jour, ou les deux).
            using (var p = new SKPaint { Color = night_c })
                for (var night0 = d.From.Date.AddDays(-1); night0 < d.To; night0 = night0.AddDays(1))
                {
                    var ns = night0.AddHours(nFrom);
                    // When the night end is earlier than its start, the range ends on the next
                    // day; ranges are clamped to the window before drawing.
                    var ne = night0.AddDays(nTo < nFrom ? 1 : 0).AddHours(nTo);
                    var a = ns < d.From ? d.From : ns; var b = ne > d.To ? d.To : ne;
                    if (b > a) c.DrawRect(new SKRect(X(a), top, X(b), top + bandH), p);
                }

            // Repères de graduation + heures paires.
            for (int h = 0; h <= 24; h++)
            {
                float x = left + W * h / 24f;
                c.DrawLine(x, top, x, top + bandH, tick);
                if (h % 2 == 0)
                {
                    // Étiquette = heure locale, pas l'offset depuis d.From.
                    int label = (d.From.Hour + h) % 24;
                    string t = label.ToString();
                    float tw = small.MeasureText(t);
                    // The label is kept within the band edges so the 0 and 24 labels are not cut
                    // off.
                    float tx = Math.Clamp(x - tw / 2, left, width - 8 * s - tw);
                    c.DrawText(t, tx, top - 4 * s, small);
                    c.DrawLine(x, top - 2 * s, x, top, grid);
                }
            }

            // Segments.
            foreach (var seg in d.Segs)
            {
                // Each segment is at least 1 px wide so very short entries stay visible.
                float x0 = X(seg.Start), x1 = Math.Max(X(seg.End), x0 + 1);
                if (seg.Act == Act.Repos)
                {
                    using var p = new SKPaint { Color = CRepos };
                    c.DrawRect(new SKRect(x0, top + bandH - 4 * s, x1, top + bandH), p);
                }
                else
                {
                    // Bar height follows the activity: driving is full height, work 80 %,
                    // availability 60 %; rest is drawn as a thin strip at the bottom.
                    float thick = seg.Act switch { Act.Conduite => bandH, Act.Travail => bandH * 0.8f, _ => bandH * 0.6f };
                    using (var p = new SKPaint { Color = seg.Act == Act.Conduite ? CConduite : seg.Act == Act.Travail ? CTravail : CDispo })
                        c.DrawRect(new SKRect(x0, top + bandH - thick, x1, top + bandH), p);
                }
                // The hatching is drawn over the activity colour so a manual entry keeps its
                // activity visible.
                if (seg.Manual) Hatch(c, new SKRect(x0, top, x1, top + bandH), s);
            }
            // The band border is drawn last so the segments do not cover it.
            c.DrawRect(band, grid);

            float ty = top + bandH + Gap * s;
            var lines = Wrap(d.Summary, ticks, W);
            if (lines.Count == 0) c.DrawText("Pas de service", left, ty + 14 * s, small);
            foreach (var l in lines) { c.DrawText(l, left, ty + 14 * s, ticks); ty += Line * s; }

            y0 += rowH;
        }
    }

    private static void Hatch(SKCanvas c, SKRect r, float s)
    {
        // The clip keeps diagonal strokes inside the rectangle; Restore removes it for later
        // drawing.
        c.Save(); c.ClipRect(r, SKClipOperation.Intersect);
        using var p = new SKPaint { Color = CManuel, StrokeWidth = 2 * s, IsAntialias = true };
        // Starting one height to the left lets the 45° strokes also fill the left corner.
        for (float x = r.Left - r.Height; x < r.Right; x += 6 * s)
            c.DrawLine(x, r.Bottom, x + r.Height, r.Top, p);
        using var border = new SKPaint { Color = CManuel, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f * s };
        c.DrawRect(r, border);
        c.Restore();
    }

    public static void SavePng(string path, List<ChartDay> days, int width, float s,
        bool night, Palette pal, Settings st)
    {
        // The bitmap height is rounded up so the last row is not cut.
        int height = (int)Math.Ceiling(Height(days, width, s));
        using var bmp = new SKBitmap(width, height);
        using (var c = new SKCanvas(bmp)) Draw(c, days, width, s, night, pal, st);
        using var img = SKImage.FromBitmap(bmp);
        // PNG is lossless; the quality value does not change its pixels.
        using var data = img.Encode(SKEncodedImageFormat.Png, 95);
        using var fs = File.Create(path);
        data.SaveTo(fs);
    }
}
