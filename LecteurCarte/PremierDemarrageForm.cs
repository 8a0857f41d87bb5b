/*
 * Welcome window with the settings grid, an import button and a close button under an intro label.
 * However the window is closed, the first-start flag is set and the store is saved, so the window
 * is not shown again.
 */
namespace LecteurCarte;

/// <summary>Premier démarrage : réglages et import d'un fichier de carte ; ne s'affiche qu'une fois.</summary>
public class PremierDemarrageForm : Form
{
    public PremierDemarrageForm()
    {
        Text = "Bienvenue — Lecteur Carte"; Width = 800; Height = 650; Font = Ui.Base; BackColor = Ui.Bg;
        StartPosition = FormStartPosition.CenterParent;
        // Added first, the fill-docked grid is laid out last and takes the space left by the two
        // top-docked controls added after it.
        Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = AppState.Store.Parametres, PropertySort = PropertySort.Alphabetical, ToolbarVisible = false });
        Controls.Add(Ui.Row(Ui.B("📂  Importer un fichier de carte (.ddd)", (_, _) => ArchivesScreen.ImportFiles()), Ui.B("Terminer", (_, _) => Close())));
        var intro = Ui.L("Bienvenue ! Vérifiez vos paramètres (taux horaire, nuit, indemnités…) puis importez un fichier de carte, ou lisez votre carte depuis le menu « Lire ma carte ».", Ui.Base);
        intro.Dock = DockStyle.Top; intro.AutoSize = false; intro.Height = 48;
        Controls.Add(intro);
        // Runs on every way of closing, not only on "Terminer", so the flag is always written to
        // disk.
        FormClosed += (_, _) => { AppState.Store.Parametres.PremierDemarrageFait = true; AppState.Save(); };
        foreach (Control c in Controls) Ui.Apply(c);
    }
}
