using SkiaSharp;
using TachoCore;

namespace LecteurCarte;

/// <summary>
/// Chronogramme de semaine : WeekChart.Build dessiné par WeekChart.Draw, à la hauteur du dessin,
/// redessiné quand la largeur change.
/// </summary>
public class WeekChartControl : PictureBox
{
    List<ChartDay> days = new();
    bool night;
    int drawnWidth;

    public WeekChartControl() { Dock = DockStyle.Top; Height = 200; }

    public void SetDays(DateTime first, int count, bool night)
    {
        days = WeekChart.Build(AppState.A, first, count, night);
        this.night = night;
        Redraw();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (Width != drawnWidth && days.Count > 0) Redraw();
    }

    void Redraw()
    {
        drawnWidth = Width;
        // Below 600 px (not laid out yet) the chart is drawn at 600 px and redrawn once sized.
        int w = Math.Max(600, Width);
        using var bmp = new SKBitmap(w, (int)Math.Ceiling(WeekChart.Height(days, w, 1f)));
        using (var c = new SKCanvas(bmp)) WeekChart.Draw(c, days, w, 1f, night, Palette.Of(AppState.A.S.Theme), AppState.A.S);
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        var old = Image;
        Image = new Bitmap(new MemoryStream(data.ToArray()));
        old?.Dispose();
        Height = bmp.Height;
    }
}
