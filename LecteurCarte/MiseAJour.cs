/*
 * Checks for a newer release and, once the user agrees, downloads it, writes a helper command
 * script into the temp folder, starts that script and exits the application. The manuel flag only
 * decides whether the "up to date" and failure messages appear. Any exception from fetching,
 * downloading or writing the script ends in the catch. Because the method is async void, nothing
 * can observe it from outside.
 */
using System.Diagnostics;
using TachoCore;

namespace LecteurCarte;

/// <summary>Vérification des mises à jour par Updater : silencieuse au démarrage, avec réponse depuis « À propos ».</summary>
public static class MiseAJour
{
    public static async void Verifier(bool manuel)
    {
        try
        {
            var m = await Updater.FetchAsync();
            if (!Updater.IsNewer(Edition.Version, m.Version))
            {
                if (manuel) MessageBox.Show($"Lecteur Carte est à jour (version {Edition.Version}).", "Mise à jour");
                return;
            }
            if (MessageBox.Show($"La version {m.Version} est disponible (vous avez la {Edition.Version}).\n\n{string.Join("\n", m.Nouveautes.Select(n => "• " + n))}\n\nInstaller maintenant ?",
                    "Mise à jour", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var exe = await Updater.DownloadAsync(m);
            var cmd = Path.Combine(Path.GetTempPath(), "LecteurCarte-maj.cmd");
            // The script receives this process's id, the downloaded file and the running
            // executable's path. Application.ExecutablePath is used when Environment.ProcessPath
            // is null.
            File.WriteAllText(cmd, Updater.HelperScript(Process.GetCurrentProcess().Id, exe, Environment.ProcessPath ?? Application.ExecutablePath));
            Process.Start(new ProcessStartInfo(cmd) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Minimized });
            Application.Exit();
        }
        catch (Exception ex) { if (manuel) MessageBox.Show("Vérification de la mise à jour impossible : " + ex.Message, "Mise à jour", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
