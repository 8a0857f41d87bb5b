/*
 * Shared WinForms look: themed colours, fonts, and factories for labels, buttons, rows, read-only
 * grids and date pickers. Each colour property reads the current theme's palette on every access.
 * Apply walks a control tree and pushes those colours onto grids, buttons and input controls, so
 * calling it again after a theme change recolours a screen. Times shown through Loc go through the
 * analyzer's local-time conversion.
 */
using TachoCore;

namespace LecteurCarte;

/// <summary>
/// Look of the screens and their control helpers; colours follow the current theme's Palette, so
/// they are read again after a theme change.
/// </summary>
public static class Ui
{
    /// <summary>
    /// Falls back to DouxClair while AppState.Store is still null, that is, before the store is
    /// loaded.
    /// </summary>
    static Palette P => Palette.Of(AppState.Store?.Parametres.Theme ?? Theme.DouxClair);
    static Color C(string hex) => ColorTranslator.FromHtml(hex);
    /// <summary>
    /// Converts the Skia colours used by the palette and the week chart, keeping their alpha.
    /// </summary>
    static Color C(SkiaSharp.SKColor c) => Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue);

    public static Color Bg => C(P.Bg);
    public static Color Side => C(P.Side);
    public static Color Accent => C(P.Accent);
    public static Color Fg => C(P.Fg);
    public static Color Navy => C(P.Title);
    public static Color Surface => C(P.Surface);
    public static Color Line => C(P.Line);
    public static Color Red => C(P.Red);
    public static Color Yellow => C(P.Yellow);
    public static Color Blue => C(P.Blue);
    public static Color Grey => C(P.Grey);
    /// <summary>
    /// These two come from WeekChart rather than from the palette, so they do not follow the theme.
    /// </summary>
    public static Color CConduite => C(WeekChart.CConduite);
    public static Color CTravail => C(WeekChart.CTravail);

    public static readonly Font Base = new("Segoe UI", 10.5f), Big = new("Segoe UI", 13f, FontStyle.Bold),
        Title = new("Segoe UI", 18f, FontStyle.Bold), Small = new("Segoe UI", 9f);

    /// <summary>
    /// A default colour (Color.Empty) means the theme's Fg as read at creation time, so an existing
    /// label keeps that colour after a theme change.
    /// </summary>
    public static Label L(string text, Font font = null, Color colour = default) =>
        new() { Text = text, Font = font ?? Base, ForeColor = colour.IsEmpty ? Fg : colour, AutoSize = true, Margin = new Padding(3, 8, 3, 3) };

    /// <summary>Width 0 fits the button to its text.</summary>
    public static Button B(string text, EventHandler click, int width = 0)
    {
        // When a width is given, AutoSize is off so that width holds. Height is 34 in both cases.
        var b = new Button { Text = text, Font = Base, Height = 34, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, AutoSize = width == 0 };
        if (width > 0) b.Width = width;
        b.Click += click;
        return b;
    }

    public static FlowLayoutPanel Row(params Control[] controls)
    {
        // GrowAndShrink sizes the row to its controls, and top docking stacks successive rows one
        // under another.
        var r = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 4, 0, 4) };
        r.Controls.AddRange(controls);
        return r;
    }

    public static DataGridView Grid() => new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        BorderStyle = BorderStyle.None, EnableHeadersVisualStyles = false, Font = Base,
    };

    /// <summary>
    /// Each name is used as both the column's Name and its header text, so cells can be addressed
    /// by it, as in Cells["Carburant"].
    /// </summary>
    public static void Cols(DataGridView g, params string[] names) { foreach (var n in names) g.Columns.Add(n, n); }

    public static DateTimePicker D(DateTime d) => new() { Format = DateTimePickerFormat.Short, Width = 130, Font = Base, Value = d };

    public static void Paint(DataGridViewRow row, Color colour, bool bold = false)
    {
        row.DefaultCellStyle.BackColor = colour;
        // Bold builds a new Font from Base on each call, for that row only.
        if (bold) row.DefaultCellStyle.Font = new Font(Base, FontStyle.Bold);
    }

    /// <summary>
    /// Takes a UTC time and formats its local equivalent day first, as dd/MM/yyyy HH:mm.
    /// </summary>
    public static string Loc(DateTime utc) => AppState.A.Local(utc).ToString("dd/MM/yyyy HH:mm");

    public static void Error(Exception e) => MessageBox.Show(e.Message, "Lecteur Carte", MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>Gives grids, buttons and inputs the theme's colours; labels and panels keep their own.</summary>
    public static void Apply(Control c)
    {
        switch (c)
        {
            case DataGridView g:
                g.BackgroundColor = Surface; g.GridColor = Line;
                g.DefaultCellStyle.BackColor = Surface; g.DefaultCellStyle.ForeColor = Fg;
                g.DefaultCellStyle.SelectionBackColor = C(P.Select); g.DefaultCellStyle.SelectionForeColor = Fg;
                g.ColumnHeadersDefaultCellStyle.BackColor = C(P.Header); g.ColumnHeadersDefaultCellStyle.ForeColor = Fg;
                break;
            case Button b:
                b.BackColor = Surface; b.ForeColor = Fg; b.FlatAppearance.BorderColor = Line;
                break;
            // Text boxes, combo boxes and numeric inputs only get the back and fore colours.
            case TextBoxBase or ComboBox or NumericUpDown:
                c.BackColor = Surface; c.ForeColor = Fg;
                break;
        }
        // Recurses into every child whatever the parent's type, so controls nested in panels and
        // rows are reached too.
        foreach (Control child in c.Controls) Apply(child);
    }
}
