using SkiaSharp;

namespace TachoCore;

/// Petit moteur de mise en page PDF/PNG :
///   - jaune #fff3b0, rouge #ffd6d6, bleu #d6e9ff : couleurs de remplissage des tableaux
///   - bandeau de section : fond gris ("Liste des violations", "Rapprochement…")
/// Deux sorties : un PDF paginé, et des PNG muets (un par page).
public class ReportDoc
{
    // Palette override: when set, resolve the two grays through it; the
    // PDF path passes null and keeps exact light.
    private Palette? pal;

    /// <summary>Couleur depuis sa notation hexadécimale.</summary>
    public static SKColor Hex(string h) => SKColor.Parse(h);
    public static readonly SKColor White = SKColors.White, Grey = Hex("#e8e8e8"), Yellow = Hex("#fff3b0"),
        Red = Hex("#ffd6d6"), Blue = Hex("#d6e9ff"), HeaderGrey = Hex("#bbbbbb");

    private SKColor Ink => pal is null ? SKColors.Black : Hex(pal.Fg);
    private SKColor LineC => pal is null ? SKColors.Black : Hex(pal.Line);
    private SKColor PaperC => pal is null ? SKColors.White : Hex(pal.Bg);
    // Reports emits the FIXED constants; map those (identity when no
    // palette → byte-identical PDF) to their themed counterparts.
    private SKColor Map(SKColor c) =>
        pal is null ? c :
        c == White ? Hex(pal.Surface) :
        c == Yellow ? Hex(pal.Yellow) :
        c == Red ? Hex(pal.Red) :
        c == Blue ? Hex(pal.Blue) :
        c == Grey ? Hex(pal.Grey) :
        c == HeaderGrey ? Hex(pal.Header) : c;

    public float W = 595, H = 842; // A4 portrait; Landscape échange
    public float Margin = 32;
    /// <summary>
    /// Assigning Landscape only swaps W and H. Tables already added keep the widths computed at the
    /// time, so it must be set before calling Table.
    /// </summary>
    public bool Landscape { set { if (value) { W = 842; H = 595; } else { W = 595; H = 842; } } }

    public string Footer = "Lecteur Carte — Éditions Lumen";

    // --- composants ---
    private readonly List<Block> blocks = new();

    public void Title(string t, float size = 14, bool center = true) =>
        blocks.Add(new TextBlock { Text = t, Size = size, Bold = true, Center = center });
    public void Text(string t, float size = 9, bool bold = false, bool center = false) =>
        blocks.Add(new TextBlock { Text = t, Size = size, Bold = bold, Center = center });
    /// <summary>Bandeau gris de section ("Liste des violations", etc.)</summary>
    public void Band(string t, float size = 10, float width = 200) =>
        blocks.Add(new TextBlock { Text = t, Size = size, Bold = true, Bg = Grey, BgWidth = width });
    public void Space(float h = 8) => blocks.Add(new SpaceBlock { Height = h });
    public void NewPage() => blocks.Add(new PageBreak());
    /// <summary>Tableau : colonnes relatives, chaque cellule dessinée dans sa case. Largeur = fraction de la zone, centrée.</summary>
    public void Table(float[] relWidths, string[] header, IEnumerable<(string[] cells, SKColor color, bool bold)> rows,
        float size = 8.5f, float widthFrac = 1f, bool leftFirst = false)
    {
        // Column widths are scaled to a fraction of the usable width and the table is centred;
        // e.g. widths {1, 3} at widthFrac 1 in portrait give 132.75 and 398.25.
        var total = (W - 2 * Margin) * widthFrac;
        var sum = relWidths.Sum();
        var b = new TableBlock
        {
            Widths = relWidths.Select(x => x / sum * total).ToArray(), Header = header, Size = size,
            X = Margin + (W - 2 * Margin - total) / 2, LeftFirst = leftFirst
        };
        foreach (var (cells, color, bold) in rows) { b.Rows.Add(cells); b.Colors.Add(color); b.Bold.Add(bold); }
        blocks.Add(b);
    }

    // --- mesure du texte ---
    /// <summary>Police VRAIE (pas le défaut SKTypeface.Default qui bascule sur une
    /// bitmap font ~8 px sur Linux headless). DejaVu Sans est la police sans-serif
    /// courante des conteneurs ; Liberation/Noto/Arial en repli.</summary>
    private static SKTypeface? face;
    private static SKTypeface? faceBold;

    private static SKTypeface Face(bool bold)
    {
        if (face == null)
        {
            // The first family whose reported name matches exactly wins; the bold face is taken
            // from that same family.
            foreach (var fam in new[] { "Arial", "Segoe UI", "DejaVu Sans", "Liberation Sans", "Noto Sans" })
            {
                var tf = SKTypeface.FromFamilyName(fam);
                // FromFamilyName retourne souvent quelque-chose même absent : on vérifie.
                if (tf is not null && tf.FamilyName == fam)
                { face = tf; faceBold = SKTypeface.FromFamilyName(fam, SKFontStyle.Bold); break; }
            }
            // If no listed family matches, fall back to the default faces; the lookup runs once
            // and is shared by all instances.
            face ??= SKTypeface.Default;
            faceBold ??= SKTypeface.FromFamilyName(null, SKFontStyle.Bold);
        }
        return bold ? faceBold! : face;
    }

    private SKPaint P(float size, bool bold, SKColor? c = null) =>
        new() { Typeface = Face(bold), TextSize = size, Color = c ?? Ink, IsAntialias = true };

    private abstract class Block { public abstract float Measure(ReportDoc d); }
    private class TextBlock : Block
    {
        public string Text = "";
        public float Size; public bool Bold, Center;
        public SKColor? Bg; public float BgWidth;
        /// <summary>
        /// Measure repeats the per-line height of 1.3 × size plus 4 used by Layout; e.g. two lines
        /// at size 10 give 2 × 13 + 4 = 30.
        /// </summary>
        public override float Measure(ReportDoc d) => d.Lines(Text, Size, Bold, d.W - 2 * d.Margin).Count * Size * 1.3f + 4;
    }
    private class TableBlock : Block
    {
        public float[] Widths = []; public string[] Header = [];
        public List<string[]> Rows = [];
        public List<SKColor> Colors = [];
        public List<bool> Bold = [];
        public float Size = 8.5f;
        public float X;
        public bool LeftFirst;
        public SKColor HeaderColor = HeaderGrey;
        /// <summary>
        /// Header plus rows, each 2 × size tall, plus 6 after the table; e.g. 3 rows at 8.5 give 4
        /// × 17 + 6 = 74.
        /// </summary>
        public override float Measure(ReportDoc d) => (Rows.Count + 1) * (Size * 2) + 6;
    }
    private class SpaceBlock : Block
    {
        public float Height;
        public override float Measure(ReportDoc d) => Height;
    }
    private class PageBreak : Block { public override float Measure(ReportDoc d) => 0; }

    private List<string> Lines(string text, float size, bool bold, float maxW)
    {
        var outLines = new List<string>();
        using var paint = P(size, bold);
        foreach (var raw in text.Split('\n'))
        {
            var cur = "";
            foreach (var w in raw.Split(' '))
            {
                var attempt = cur.Length == 0 ? w : cur + " " + w;
                // A word wider than maxW on its own is never broken: it is only pushed to a new
                // line when the current line is non-empty, so it may overflow.
                if (paint.MeasureText(attempt) > maxW && cur.Length > 0) { outLines.Add(cur); cur = w; }
                else cur = attempt;
            }
            outLines.Add(cur);
        }
        return outLines;
    }

    /// <summary>Pour chaque page : une liste d'actions de dessin (déférées,
    /// puisqu'on ne peut pas dessiner dans deux flux à la fois). <c>Footer</c>
    /// s'appuie sur le total de pages, donc on numérote APRÈS avoir fini de poser
    /// les blocs, une fois <c>n</c> connu.</summary>
    private List<List<Action<SKCanvas>>> Layout()
    {
        var pages = new List<List<Action<SKCanvas>>>();
        pages.Add(new());
        float y = Margin;
        void NewP() { pages.Add(new()); y = Margin; }

        foreach (var b in blocks)
        {
            var pg = pages.Last();
            switch (b)
            {
                case PageBreak: NewP(); break;
                case SpaceBlock s: y += s.Height; break;
                case TextBlock t:
                    var lines = Lines(t.Text, t.Size, t.Bold, W - 2 * Margin);
                    var lh = t.Size * 1.3f;
                    // The break test uses the wrapped line count, so a text block is never split
                    // across pages; a block taller than a page still lands on one page and
                    // overflows it.
                    if (y + lines.Count * lh > H - Margin - 14) { NewP(); pg = pages.Last(); }
                    var yTop = y;
                    if (t.Bg is { } bg)
                        pg.Add(c => { using var pa = new SKPaint { Color = Map(bg) }; c.DrawRect(Margin, yTop, t.BgWidth, lines.Count * lh + 4, pa); });
                    foreach (var line in lines)
                    {
                        // The baseline sits one font size plus 1 point below the top of the line.
                        var yy = y + t.Size + 1;
                        pg.Add(c =>
                        {
                            using var pa = P(t.Size, t.Bold);
                            // Centred text is centred on the full page width. Text in a band is
                            // indented by 6 points inside its grey background.
                            var x = t.Center ? (W - pa.MeasureText(line)) / 2 : Margin + (t.Bg != null ? 6 : 0);
                            c.DrawText(line, x, yy, pa);
                        });
                        y += lh;
                    }
                    y += 4;
                    break;
                case TableBlock tb:
                    float rh = tb.Size * 2;
                    // A table only starts on the current page if the header and at least one row
                    // fit (two row heights); otherwise it moves whole to the next page.
                    if (y + rh * 2 > H - Margin - 14) { NewP(); pg = pages.Last(); }
                    void Row(string[] cells, SKColor color, bool bold, List<Action<SKCanvas>> pg, float yy)
                    {
                        pg.Add(c =>
                        {
                            var x = tb.X;
                            using var fill = new SKPaint { Color = Map(color) };
                            using var br = new SKPaint { Color = LineC, Style = SKPaintStyle.Stroke, StrokeWidth = 0.6f, IsAntialias = true };
                            using var f = P(tb.Size, bold);
                            for (var i = 0; i < tb.Widths.Length; i++)
                            {
                                var rect = new SKRect(x, yy, x + tb.Widths[i], yy + rh);
                                c.DrawRect(rect, fill); c.DrawRect(rect, br);
                                // Missing or null cells are drawn as empty boxes, so short rows
                                // still fill every column.
                                var txt = i < cells.Length ? (cells[i] ?? "") : "";
                                while (txt.Length > 1 && f.MeasureText(txt) > tb.Widths[i] - 4) txt = txt[..^1];
                                var w = f.MeasureText(txt);
                                var tx = tb.LeftFirst && i == 0 ? x + 4 : x + (tb.Widths[i] - w) / 2;
                                // Baseline at mid-row plus 0.36 × size, which roughly centres the
                                // glyphs vertically.
                                c.DrawText(txt, tx, yy + rh / 2 + tb.Size * 0.36f, f);
                                x += tb.Widths[i];
                            }
                        });
                    }
                    Row(tb.Header, tb.HeaderColor, true, pg, y); y += rh;
                    for (int ri = 0; ri < tb.Rows.Count; ri++)
                    {
                        // When a row would cross the bottom limit, a new page starts and the
                        // header row is drawn again first, so every continued table opens with its
                        // column titles.
                        if (y + rh > H - Margin - 14) { NewP(); pg = pages.Last(); Row(tb.Header, tb.HeaderColor, true, pg, y); y += rh; }
                        Row(tb.Rows[ri], tb.Colors[ri], tb.Bold[ri], pg, y); y += rh;
                    }
                    y += 6;
                    break;
            }
        }
        // Pied de page et numéros de page une fois le nombre total de pages connu.
        var n = pages.Count;
        // Footer actions are queued only after all blocks are laid out, because "Page k/n" needs
        // the final page count n.
        for (var k = 0; k < n; k++)
        {
            var kk = k + 1; // local : ne pas capturer la boucle
            var foot = Footer;
            pages[k].Add(c =>
            {
                // The footer uses 7 pt dim grey, or the palette's Dim colour when a palette is
                // set, and sits halfway into the bottom margin.
                using var pf = P(7, false, pal is null ? SKColors.Gray : Hex(pal.Dim));
                c.DrawText(foot, Margin, H - Margin / 2, pf);
                var num = $"Page {kk}/{n}";
                c.DrawText(num, W - Margin - pf.MeasureText(num), H - Margin / 2, pf);
            });
        }
        return pages;
    }

    // --- sorties ---
    /// <summary>Sauvegarde le rapport en PDF paginé. Retourne le nombre de pages.</summary>
    public int SavePdf(string path)
    {
        var pages = Layout();

        using var stream = new SKFileWStream(path);
        using var doc = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata
        { Title = "Rapport", Creator = "Lecteur Carte — Éditions Lumen", Producer = "Éditions Lumen" });
        foreach (var pgActs in pages)
        {
            var canvas = doc.BeginPage(W, H);
            // PDF pages are always cleared to white, whatever palette is set.
            canvas.Clear(SKColors.White);
            foreach (var act in pgActs) act(canvas);
            doc.EndPage();
        }
        doc.Close();
        return pages.Count;
    }

    /// <summary>PNG muets, un par page (<paramref name="path"/> pour la première page, puis path-p2.png etc.). Retourne la liste des fichiers produits.</summary>
    public List<string> SavePng(string path, float scale = 2f, Palette? palette = null)
    {
        // Layout closures read pal when they draw, so it must be set before rendering and cleared
        // afterwards.
        pal = palette;
        // Try/finally: never leave the field stale (restore null in every case).
        try { return SavePngCore(path, scale); }
        finally { pal = null; }
    }

    private List<string> SavePngCore(string path, float scale)
    {
        var pages = Layout();

        var paths = new List<string>();
        for (var i = 0; i < pages.Count; i++)
        {
            // Pixel size is the page size in points times scale; e.g. A4 portrait at scale 2 gives
            // 1190 × 1684.
            using var bmp = new SKBitmap((int)(W * scale), (int)(H * scale), false);
            using (var canvas = new SKCanvas(bmp))
            {
                canvas.Clear(PaperC);
                canvas.Scale(scale);
                foreach (var act in pages[i]) act(canvas);
            }
            // The first page keeps the given path; later pages become name-pN.png in the same
            // directory, even if the given path has another extension.
            var p = pages.Count == 1 || i == 0 ? path
                : Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path) + $"-p{i + 1}.png");
            using var img = SKImage.FromBitmap(bmp);
            // PNG is lossless, so the quality value of 95 has no effect on the output.
            using var data = img.Encode(SKEncodedImageFormat.Png, 95);
            using var f = File.Create(p);
            data.SaveTo(f);
            paths.Add(p);
        }
        return paths;
    }
}
