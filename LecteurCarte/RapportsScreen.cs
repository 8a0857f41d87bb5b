/*
 * Offers report buttons over a date range picked by the user. Each button builds its report
 * document when clicked, from the date parts of the two pickers. It opens the document in a viewer
 * named after the report and the range. The CSV button writes its export directly to a file chosen
 * by the user.
 */
using TachoCore;

namespace LecteurCarte;

public class RapportsScreen : Screen
{
    private readonly DateTimePicker du, au;

    public RapportsScreen() : base("Rapports")
    {
        // Without a card, the pickers and buttons are never created.
        if (!NeedCard()) return;
        var (first, last) = AppState.DefaultRange();
        du = Ui.D(first); au = Ui.D(last);
        Top(Ui.Row(Ui.L("Période du"), du, Ui.L("au"), au));
        // When Available() returns null, both dates are left blank.
        Top(Ui.L("La période disponible est : " + AppState.A.Available()?.From.ToString("dd/MM/yyyy") + " - " + AppState.A.Available()?.To.ToString("dd/MM/yyyy"),
            Ui.Base, Color.DimGray));
        var grid = Top(new FlowLayoutPanel { AutoSize = true, Padding = new Padding(4, 12, 4, 4) });
        // The dates are read at click time, so changing the pickers affects the next report; any
        // error while building or showing it goes to Ui.Error.
        Button Btn(string text, Func<DateTime, DateTime, ReportDoc> make, string file)
        {
            var b = Ui.B(text, (_, _) => { try { new ReportViewer(make(du.Value.Date, au.Value.Date), $"{file}_{du.Value:yyyyMMdd}_{au.Value:yyyyMMdd}").Show(); } catch (Exception ex) { Ui.Error(ex); } }, 220);
            b.Height = 110; b.Font = new Font("Segoe UI", 12, FontStyle.Bold); b.Margin = new Padding(8);
            grid.Controls.Add(b);
            return b;
        }
        Btn("🎨\nRécap couleurs\n(calcul des heures + paie)", (a, b) => Reports.Recap(AppState.A, a, b), "Recap");
        Btn("📋\nActivité conducteur", (a, b) => Reports.ActiviteConducteur(AppState.A, a, b), "Activite");
        Btn("🔎\nDétail activité conducteur", (a, b) => Reports.DetailActivite(AppState.A, a, b), "Detail");
        Btn("🚚\nKms conducteur", (a, b) => Reports.Kms(AppState.A, a, b), "Kms");
        Btn("🍴\nFrais", (a, b) => Reports.Frais(AppState.A, a, b), "Frais");
        Btn("⚠\nInfractions", (a, b) => Reports.InfractionsReport(AppState.A, a, b), "Infractions");
        // This button skips the viewer, and its message appears only after a file has been chosen.
        var ex = Ui.B("📊\nExport Excel CSV", (_, _) =>
        {
            using var d = new SaveFileDialog { Filter = "CSV (Excel)|*.csv", FileName = $"Heures_{du.Value:yyyyMMdd}_{au.Value:yyyyMMdd}.csv" };
            if (d.ShowDialog() == DialogResult.OK) { Reports.ExportCsv(AppState.A, du.Value.Date, au.Value.Date, d.FileName); MessageBox.Show("Fichier enregistré :\n" + d.FileName); }
        }, 220);
        ex.Height = 110; ex.Font = new Font("Segoe UI", 12, FontStyle.Bold); ex.Margin = new Padding(8);
        grid.Controls.Add(ex);
    }
}
