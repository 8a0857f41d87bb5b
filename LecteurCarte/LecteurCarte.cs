using System.Drawing.Drawing2D;
using TachoCore;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}

namespace LecteurCarte
{
    public static class AppState
    {
        public const string SimpleDriverDir = @"C:\ProgramData\Opsilog\SimpleDriver\Archives";
        public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LecteurCarte");
        /// <summary>
        /// Falls back to the default folder while Store is still null or the setting is blank.
        /// </summary>
        public static string ArchiveDir => !string.IsNullOrWhiteSpace(Store?.Parametres.DossierArchives)
            ? Store.Parametres.DossierArchives : Path.Combine(Root, "Archives");
        public static string DataFile => Path.Combine(Root, "donnees.json");
        public static UserStore Store;
        public static DriverCardData Card;
        public static Analyzer A;
        public static event Action Changed;
        public static void Load()
        {
            Directory.CreateDirectory(Root);
            Store = UserStore.Load(DataFile);
            // Must run after the store is loaded, because ArchiveDir depends on the user's chosen
            // folder.
            Directory.CreateDirectory(ArchiveDir);
            Reload();
        }
        public static void Save() { try { Store.Save(DataFile); } catch (Exception e) { MessageBox.Show("Impossible d'enregistrer : " + e.Message); } }
        public static void Reload()
        {
            var all = new List<DriverCardData>();
            foreach (var f in Store.Archives.Where(File.Exists).ToList())
            {
                try { all.Add(DddParser.ParseFile(f)); } catch { }
            }
            // Picks the card whose most recent day is latest; archives that fail to parse are
            // skipped silently, and a card with no days sorts first, so it is only chosen when no
            // card has days.
            var latestCard = all.OrderBy(c => c.Days.LastOrDefault()?.DateUtc).LastOrDefault()?.CardNumber;
            // Only archives of that single card number are merged, so older files from another
            // card never mix into the shown timeline.
            Card = CardMerge.Merge(all.Where(c => c.CardNumber == latestCard));
            A = new Analyzer(Card, Store);
            Changed?.Invoke();
        }
        public static string Import(string path)
        {
            // Parsing comes first so an unreadable file throws before anything is copied or
            // registered.
            var c = DddParser.ParseFile(path);
            var dest = path;
            // Files already inside the archive folder are registered in place; anything else is
            // copied there first and the copy is what gets recorded.
            if (!Path.GetFullPath(path).StartsWith(Path.GetFullPath(ArchiveDir), StringComparison.OrdinalIgnoreCase))
            {
                dest = Path.Combine(ArchiveDir, Path.GetFileName(path));
                // An existing file of the same name is kept as is, so a second import of a
                // different file with that name registers the earlier copy.
                if (!File.Exists(dest)) File.Copy(path, dest);
            }
            // Paths are compared case-insensitively so the same archive is never listed twice.
            if (!Store.Archives.Contains(dest, StringComparer.OrdinalIgnoreCase)) Store.Archives.Add(dest);
            return $"{Path.GetFileName(path)} : {c.FullName}, {c.Days.Count} jours";
        }
        public static DateTime Today => DateTime.Today;
        public static (DateTime from, DateTime to) DefaultRange()
        {
            var m = A?.Available();
            // With no analyzer or no data, the range ends today; it always starts on the first of
            // that month.
            var s = m.HasValue ? m.Value.To : Today;
            return (new DateTime(s.Year, s.Month, 1), s);
        }
    }

    public class MainForm : Form
    {
        readonly Panel content = new() { Dock = DockStyle.Fill, BackColor = Ui.Bg, Padding = new Padding(12) };
        readonly FlowLayoutPanel side = new() { Dock = DockStyle.Left, Width = 230, BackColor = Ui.Side, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(6) };
        Button current;
        public MainForm()
        {
            Text = "Lecteur Carte Conducteur — Éditions Rallatro — Partage 1.1";
            Font = Ui.Base;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1100, 700);
            Controls.Add(content);
            Controls.Add(side);
            var title = new Label { Text = "Lecteur Carte\nÉditions Rallatro", ForeColor = Color.White, Font = Ui.Big, AutoSize = false, Width = 214, Height = 70, TextAlign = ContentAlignment.MiddleCenter };
            side.Controls.Add(title);
            Add("🏠  Accueil", () => new AccueilScreen());
            Add("💳  Lire ma carte", () => new LectureScreen());
            Add("🗂  Archives", () => new ArchivesScreen());
            Add("📄  Rapports", () => new RapportsScreen());
            Add("📊  Activités", () => new ActivitesScreen());
            Add("🕑  Activité jour par jour", () => new ActiviteJourScreen());
            Add("⚠  Infractions", () => new InfractionsScreen());
            Add("✏  Ajout activité", () => new AjoutScreen());
            Add("🍴  Frais de route", () => new FraisScreen());
            Add("💶  Fiche de paie", () => new PaieScreen());
            Add("⚙  Paramètres", () => new ParametresScreen());
            Add("ℹ  À propos", () => new AProposScreen());
            // Any data reload rebuilds the screen currently shown so it reflects the new card.
            AppState.Changed += () => { Retheme(); if (currentFactory != null) Show(currentFactory); };
            Retheme();
            Shown += (_, _) =>
            {
                ((Button)side.Controls[1]).PerformClick();
                Raccourci.PremierLancement();
                if (AppState.Store?.Parametres.PremierDemarrageFait == false)
                {
                    new PremierDemarrageForm().ShowDialog(this);
                    // The first-start dialog may change settings or archives, so the data is
                    // reloaded afterwards.
                    AppState.Reload();
                }
                OfferSimpleDriverImport();
                MiseAJour.Verifier(false);
            };
        }
        void Add(string text, Func<Control> f)
        {
            var b = new Button { Text = text, Width = 214, Height = 46, FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(235, 235, 235), BackColor = Ui.Side, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 11.5f), Cursor = Cursors.Hand, Margin = new Padding(0, 2, 0, 2) };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (_, _) =>
            {
                if (current != null) current.BackColor = Ui.Side;
                current = b;
                b.BackColor = Ui.Accent;
                Show(f);
            };
            side.Controls.Add(b);
        }
        Func<Control> currentFactory;
        void Show(Func<Control> f)
        {
            currentFactory = f;
            content.SuspendLayout();
            // Old screens are disposed before clearing, since Clear alone only detaches them.
            foreach (Control c in content.Controls) c.Dispose();
            content.Controls.Clear();
            try
            {
                var c = f();
                c.Dock = DockStyle.Fill;
                content.Controls.Add(c);
                Ui.Apply(c);
            }
            catch (Exception ex) { content.Controls.Add(Ui.L("Erreur d'affichage : " + ex.Message)); }
            content.ResumeLayout();
        }
        void Retheme()
        {
            BackColor = content.BackColor = Ui.Bg;
            side.BackColor = Ui.Side;
            foreach (Control c in side.Controls)
            {
                c.BackColor = ReferenceEquals(c, current) ? Ui.Accent : Ui.Side;
                c.ForeColor = Color.FromArgb(235, 235, 235);
            }
        }
        void OfferSimpleDriverImport()
        {
            // The import is only offered while a store is loaded and no archives are registered, so
            // it never repeats once data exists.
            if (AppState.Store == null || AppState.Store.Archives.Count > 0 || !Directory.Exists(AppState.SimpleDriverDir)) return;
            var r = MessageBox.Show(
                $"Des archives SimpleDriver ont été trouvées dans\n{AppState.SimpleDriverDir}\n\n" +
                "Voulez-vous les importer maintenant ?\n(Les fichiers sont copiés, les originaux ne sont pas modifiés.)",
                "Importer les archives SimpleDriver", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r == DialogResult.Yes) ArchivesScreen.ImportFolder(AppState.SimpleDriverDir);
        }
    }

    // Base
    public abstract class Screen : UserControl
    {
        protected Screen(string title)
        {
            BackColor = Ui.Bg; ForeColor = Ui.Fg; Font = Ui.Base;
            Controls.Add(new Label { Text = title, Font = Ui.Title, ForeColor = Ui.Navy, Dock = DockStyle.Top, Height = 44 });
        }
        /// <summary>
        /// Keeps an explicit dock style and only defaults undocked controls to the top;
        /// BringToFront makes later calls stack below earlier ones.
        /// </summary>
        protected T Top<T>(T c) where T : Control { c.Dock = c.Dock == DockStyle.None ? DockStyle.Top : c.Dock; Controls.Add(c); c.BringToFront(); return c; }
        protected T Fill<T>(T c) where T : Control { c.Dock = DockStyle.Fill; Controls.Add(c); c.BringToFront(); return c; }
        protected bool NeedCard()
        {
            // Returns false after adding the import prompt, so callers should stop building their
            // content.
            if (AppState.A != null && AppState.A.Timeline.Count > 0) return true;
            var b = Top(Ui.B("📂  Importer un fichier de carte (.ddd)", (_, _) => ArchivesScreen.ImportFiles(), 460));
            b.Height = 70; b.Font = Ui.Big;
            Top(Ui.L("Aucune donnée pour l'instant.\n\n• Menu « Lire ma carte » pour lire votre carte conducteur, ou\n• Menu « Archives » pour importer un fichier .ddd ou les archives SimpleDriver." , Ui.Big, Color.DimGray));
            return false;
        }
    }

    // ---------- Raccourci ----------
    public static class Raccourci
    {
        static string Exe => Environment.ProcessPath ?? Application.ExecutablePath;
        static string Bureau => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Lecteur Carte.lnk");
        static string Demarrer => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Lecteur Carte.lnk");
        public static void Creer() { Make(Bureau); Make(Demarrer); }
        /// <summary>
        /// Creates one .lnk through the WScript.Shell COM object; both COM references are released
        /// even when saving fails.
        /// </summary>
        static void Make(string lnk)
        {
            var t = Type.GetTypeFromProgID("WScript.Shell") ?? throw new Exception("WScript.Shell indisponible");
            dynamic shell = Activator.CreateInstance(t)!;
            try
            {
                dynamic sc = shell.CreateShortcut(lnk);
                sc.TargetPath = Exe;
                sc.WorkingDirectory = Path.GetDirectoryName(Exe);
                // ",0" selects the first icon embedded in the executable.
                sc.IconLocation = Exe + ",0";
                sc.Description = "Lecteur Carte Conducteur — Éditions Rallatro";
                sc.Save();
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
            }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }
        /// <summary>1er lancement depuis un vrai .exe (pas /temp) : crée le raccourci bureau une fois.</summary>
        public static void PremierLancement()
        {
            try
            {
                var st = AppState.Store.Parametres;
                // Skipped when the flag is set or a desktop shortcut already exists, so a shortcut
                // the user removed is not recreated.
                if (st.RaccourciCree || File.Exists(Bureau)) return;
                // A program run from the temp folder is not given a shortcut that would point to a
                // temporary file.
                if (Path.GetFullPath(Exe).StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)) return;
                Creer();
                st.RaccourciCree = true;
                AppState.Save();
            }
            catch { /* non bloquant */ }
        }
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.ThreadException += (_, e) => MessageBox.Show("Erreur : " + e.Exception.Message, "Lecteur Carte");
            // A failed load still opens the window; Store may then be null, so screens that use it
            // can fail.
            try { AppState.Load(); } catch (Exception ex) { MessageBox.Show("Erreur au démarrage : " + ex.Message); }
            Application.Run(new MainForm());
        }
    }
}
