/*
 * Reads a driver card through a PC/SC reader and saves the result as an archive. The constructor
 * fills the reader list. ReadCard runs the download on a worker thread whose log lines come back
 * to the text box through Log. It then parses the bytes, writes them to the archive folder,
 * registers the file, saves and reloads the application state.
 */
using TachoCore;

namespace LecteurCarte;

public class LectureScreen : Screen
{
    private readonly ComboBox readers;
    private readonly TextBox log;

    public LectureScreen() : base("Lire ma carte conducteur")
    {
        readers = new ComboBox { Width = 420, Font = Ui.Base, DropDownStyle = ComboBoxStyle.DropDownList };
        log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 11), BackColor = Ui.Surface, ForeColor = Ui.Fg };
        Top(Ui.L("1. Fermez SimpleDriver (un seul programme à la fois peut utiliser le lecteur).\n" +
                  "2. Insérez votre carte dans le lecteur, puce vers le haut.\n" +
                  "3. Cliquez sur « Lire ma carte ». La carte est seulement lue, jamais modifiée.", Ui.Base));
        Top(Ui.Row(Ui.L("Lecteur :"), readers, Ui.B("Actualiser", (_, _) => Refresh_(), 0),
            Ui.B("💳  Lire ma carte", async (_, _) => await ReadCard(), 0)));
        Top(Ui.Row(Ui.L("Pas de lecteur ?"), Ui.B("📂  Importer un fichier de carte (.ddd)", (_, _) => ArchivesScreen.ImportFiles(), 380)));
        Fill(log);
        Refresh_();
    }

    /// <summary>
    /// Can be called from the download thread, so calls are re-posted to the UI thread; nothing is
    /// written once the screen is disposed.
    /// </summary>
    private void Log(string s)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(() => Log(s)); return; }
        log.AppendText(s + Environment.NewLine);
    }

    /// <summary>
    /// The reader is opened only to list devices and is released at once; the first device found is
    /// selected.
    /// </summary>
    private void Refresh_()
    {
        readers.Items.Clear();
        try
        {
            using var cr = new CardReader();
            foreach (var r in cr.ListReaders()) readers.Items.Add(r);
            if (readers.Items.Count > 0) readers.SelectedIndex = 0;
            Log($"{readers.Items.Count} lecteur(s) trouvé(s).");
        }
        catch (Exception ex) { Log(ex is DllNotFoundException ? "PC/SC (winscard.dll) indisponible sur ce système." : ex.Message); }
    }

    private async Task ReadCard()
    {
        if (readers.SelectedItem is not string reader) { Log("Aucun lecteur sélectionné. Branchez le lecteur puis cliquez sur « Actualiser »."); return; }
        Log($"Lecture en cours sur « {reader} »… ne retirez pas la carte.");
        try
        {
            // A separate reader instance, listed and then connected, runs on a worker thread so
            // the window keeps responding; the using block releases it.
            var raw = await Task.Run(() => { var cr = new CardReader { Log = Log }; using (cr) { cr.ListReaders(); cr.Connect(reader); return cr.Download(); } });
            // Parsing happens before anything is written, so a download that fails to parse leaves
            // no archive file.
            var parsed = DddParser.Parse(raw);
            Directory.CreateDirectory(AppState.ArchiveDir);
            // The file name comes from the parsed card and the current time; the bytes are stored
            // exactly as downloaded.
            string file = Path.Combine(AppState.ArchiveDir, CardReader.FileName(parsed, DateTime.Now));
            File.WriteAllBytes(file, raw);
            AppState.Store.Archives.Add(file);
            AppState.Save();
            Log($"✔ Carte lue : {parsed.FullName}, {parsed.Days.Count} jours d'activité.\nFichier légal enregistré : {file}");
            if (parsed.Warnings.Count > 0) Log("Remarques : " + string.Join(" ; ", parsed.Warnings));
            MessageBox.Show($"Carte lue : {parsed.FullName}\n{parsed.Days.Count} jours d'activité.\n\nFichier enregistré :\n{file}", "Lecture terminée");
            AppState.Reload();
        }
        catch (Exception ex) { Log("✖ " + ex.Message); }
    }
}
