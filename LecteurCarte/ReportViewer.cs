/*
 * A ReportDoc is shown as themed PNG page previews in a scrolling form, with buttons to save it as
 * PDF or PNG or to open a temp PDF for printing. The previews are rendered once, into a temp
 * folder, when the form is built. The save buttons render again on every click into Rapports under
 * AppState.Root, writing over the same name, and Open passes the file to the shell.
 */
using TachoCore;

namespace LecteurCarte;

public class ReportViewer : Form
{
    public ReportViewer(ReportDoc doc, string baseName)
    {
        Text = "Rapport — Lecteur Carte (Éditions Rallatro)";
        Width = 1200; Height = 900; Font = Ui.Base;
        StartPosition = FormStartPosition.CenterScreen;
        string tmp = Path.Combine(Path.GetTempPath(), "LecteurCarte");
        Directory.CreateDirectory(tmp);
        // SavePng returns the page file paths; the preview uses scale 1.6 with the theme palette,
        // while the saved PNG uses 2 and a null palette.
        var pages = doc.SavePng(Path.Combine(tmp, baseName + ".png"), 1.6f, Palette.Of(AppState.Store.Parametres.Theme));
        var host = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Ui.Side };
        foreach (string f in pages)
        {
            // The image keeps its own in-memory copy of the file for its whole lifetime, so the temp
            // file is not held open and a later save to the same temp name can overwrite it.
            var img = Image.FromStream(new MemoryStream(File.ReadAllBytes(f)));
            host.Controls.Add(new PictureBox { Image = img, SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding(10) });
        }
        Controls.Add(host);
        string dir = Path.Combine(AppState.Root, "Rapports"); Directory.CreateDirectory(dir);
        Controls.Add(Ui.Row(
            Ui.B("Enregistrer en PDF", (_, _) => { string p = Path.Combine(dir, baseName + ".pdf"); doc.SavePdf(p); Open(p); }),
            Ui.B("Enregistrer en image PNG", (_, _) => { string p = Path.Combine(dir, baseName + ".png"); doc.SavePng(p, 2f, null); Open(p); }),
            Ui.B("Imprimer (ouvre le PDF)", (_, _) => { string p = Path.Combine(tmp, baseName + ".pdf"); doc.SavePdf(p); Open(p); }),
            Ui.L($"{pages.Count} page(s). Aperçu aux couleurs du thème ; le PDF / l'impression restent sur papier blanc. Fichiers : {dir}", Ui.Small)));
        BackColor = Ui.Bg;
        // Theme styling goes to every top-level control except host, which keeps the Side
        // background.
        foreach (Control c in Controls) if (!ReferenceEquals(c, host)) Ui.Apply(c);
    }

    /// <summary>
    /// If the shell cannot open the file, the message still gives the saved path.
    /// </summary>
    private static void Open(string f) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(f) { UseShellExecute = true }); } catch (Exception e) { MessageBox.Show("Fichier enregistré : " + f + "\n" + e.Message); } }
}
