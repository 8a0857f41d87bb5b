/*
 * Manages the card archive files. The screen shows the loaded card's identity and parses every
 * stored archive again into a table, marking unreadable ones in red. The two static import
 * routines feed files through AppState.Import. They then save once, report the outcome and call
 * AppState.Reload, and the home and reading screens reuse them.
 */
namespace LecteurCarte;

public class ArchivesScreen : Screen
{
    public ArchivesScreen() : base("Archives")
    {
        var card = AppState.Card;
        Top(Ui.Row(
            Ui.B("Importer un fichier (.ddd, .c1b, .esm…)", (_, _) => ImportFiles()),
            Ui.B("Importer les archives SimpleDriver", (_, _) => ImportFolder(AppState.SimpleDriverDir)),
            Ui.B("Importer un dossier…", (_, _) => { using var d = new FolderBrowserDialog(); if (d.ShowDialog() == DialogResult.OK) ImportFolder(d.SelectedPath); }),
            Ui.B("Ouvrir le dossier des archives", (_, _) => System.Diagnostics.Process.Start("explorer.exe", AppState.ArchiveDir))));
        // The identity block appears only when a card is loaded; the archive table is shown either
        // way.
        if (card != null)
        {
            Top(Ui.L($"Nom : {card.Surname}     Prénom : {card.FirstNames}     Né(e) le : {card.BirthDate:dd/MM/yyyy}", Ui.Big));
            Top(Ui.L($"Carte n° {card.CardNumber} ({card.IssuingNation}, {card.IssuingAuthority})   •   Validité : {card.CardValidityBegin:dd/MM/yyyy} → {card.CardExpiry:dd/MM/yyyy}   •   Permis : {card.LicenceNumber}   •   {card.Generation}"));
            if (card.LastControl != null)
                Top(Ui.L($"Dernier contrôle enregistré : {Ui.Loc(card.LastControl.TimeUtc)} (véhicule {card.LastControl.Registration})"));
        }
        var grid = Fill(Ui.Grid());
        Ui.Cols(grid, "Fichier", "Date du fichier", "Conducteur", "Carte", "Du", "Au", "Jours");
        // The archive list is copied before the loop, and each file is parsed again every time
        // this screen is built.
        foreach (var f in AppState.Store.Archives.ToList())
        {
            try
            {
                var c = TachoCore.DddParser.ParseFile(f);
                grid.Rows.Add(Path.GetFileName(f), File.GetLastWriteTime(f).ToString("dd/MM/yyyy HH:mm"), c.FullName, c.CardNumber,
                    c.Days.FirstOrDefault()?.DateUtc.ToString("dd/MM/yyyy"), c.Days.LastOrDefault()?.DateUtc.ToString("dd/MM/yyyy"), c.Days.Count);
            }
            catch (Exception ex)
            {
                var i = grid.Rows.Add(Path.GetFileName(f), "", "Illisible : " + ex.Message);
                Ui.Paint(grid.Rows[i], Ui.Red, false);
            }
        }
        // Makes the file-name column wider than the others.
        grid.Columns[0].FillWeight = 220;
    }

    /// <summary>
    /// Each chosen file is imported on its own, so one failure does not stop the rest. The result
    /// lines are shown together after a single save.
    /// </summary>
    public static void ImportFiles()
    {
        using var d = new OpenFileDialog { Multiselect = true, Filter =
            "Fichiers carte conducteur|*.ddd;*.DDD;*.c1b;*.C1B;*.esm;*.ESM;*.tgd;*.TGD|Tous les fichiers|*.*" };
        if (d.ShowDialog() != DialogResult.OK) return;
        var done = new List<string>();
        foreach (var f in d.FileNames)
        {
            // The text returned by AppState.Import is shown after the check mark.
            try { done.Add("✔ " + AppState.Import(f)); }
            catch (Exception ex) { done.Add("✖ " + Path.GetFileName(f) + " : " + ex.Message); }
        }
        AppState.Save();
        MessageBox.Show(string.Join("\n", done), "Import");
        AppState.Reload();
    }

    /// <summary>
    /// Scans the folder and all its subfolders; a missing folder only shows a message.
    /// </summary>
    public static void ImportFolder(string dir)
    {
        if (!Directory.Exists(dir)) { MessageBox.Show("Dossier introuvable :\n" + dir, "Import"); return; }
        int ok = 0, skip = 0;
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            var ext = Path.GetExtension(f).ToLowerInvariant();
            // The extension is lowercased first, so ".PDF" is skipped as well; these files are
            // never passed to the importer.
            if (ext is ".frp" or ".pdf" or ".xml" or ".csv" or ".txt" or ".ini" or ".log") continue;
            try { AppState.Import(f); ok++; }
            catch { skip++; }
        }
        AppState.Save();
        MessageBox.Show($"{ok} fichier(s) carte importé(s)." + (skip > 0 ? $"\n{skip} fichier(s) ignoré(s) (format non reconnu : fichiers véhicule, rapports…)." : ""), "Import");
        AppState.Reload();
    }
}
