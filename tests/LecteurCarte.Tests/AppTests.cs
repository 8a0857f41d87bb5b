/*
 * Tests the WinForms side against the real AppState data folder. Fresh wipes that folder and
 * reloads, optionally importing the built sample card. Screens are checked by walking their
 * control trees with All, and protected event methods are fired through reflection with Raise. The
 * menu test clicks through every menu button of MainForm and checks each screen while it is still
 * shown. It then clears AppState's static Changed event so handlers from the disposed form do not
 * outlive the test.
 */
using System.ComponentModel;
using System.Reflection;
using TachoCore;

namespace LecteurCarte.Tests;

/// <summary>The program's own classes, on the data folder of the tests' HOME (tests.runsettings).</summary>
public class AppTests
{
    /// <summary>
    /// A fresh GUID folder keeps the requested file name, which Import keeps in the archive, while
    /// separate calls never collide.
    /// </summary>
    static string Ddd(byte[] bytes, string name)
    {
        var p = Path.Combine(Path.GetTempPath(), "lc-in-" + Guid.NewGuid(), name);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, bytes);
        return p;
    }

    /// <summary>
    /// Deleting AppState.Root before Load gives every test an empty store. Setting
    /// PremierDemarrageFait stops the welcome flow from counting as pending. The final Reload
    /// rebuilds AppState.Card and AppState.A from the archive.
    /// </summary>
    static void Fresh(bool card = true)
    {
        if (Directory.Exists(AppState.Root)) Directory.Delete(AppState.Root, true);
        AppState.Load();
        AppState.Store.Parametres.PremierDemarrageFait = true;
        if (card) AppState.Import(Ddd(DddBuilder.Sample().Build(), "C_20261207_DURAND.DDD"));
        AppState.Reload();
    }

    /// <summary>
    /// Depth-first search of the whole tree below c. It yields each matching control before its
    /// descendants, and c itself is not included.
    /// </summary>
    static IEnumerable<T> All<T>(Control c) => c.Controls.Cast<Control>().SelectMany(x => (x is T t ? [t] : Enumerable.Empty<T>()).Concat(All<T>(x)));
    /// <summary>
    /// OnClick and OnPropertyValueChanged are protected instance methods, so they are found with
    /// NonPublic | Instance. The null-forgiving operator lets a renamed method fail the test at
    /// once.
    /// </summary>
    static void Raise(object o, string method, EventArgs e) => o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, [e]);

    [Fact]
    public void ImportCopiesRegistersOnceAndFillsTheAnalyzer()
    {
        Fresh(card: false);
        var src = Ddd(DddBuilder.Sample().Build(), "carte.ddd");
        // Import returns "file name : card holder, N jours", here with the sample's 34 days.
        Assert.Equal("carte.ddd : DURAND Sophie, 34 jours", AppState.Import(src));
        // Importing the same source a second time must leave a single archive entry.
        AppState.Import(src);
        // The archive copy keeps the source file name inside ArchiveDir.
        var dest = Assert.Single(AppState.Store.Archives);
        Assert.Equal(Path.Combine(AppState.ArchiveDir, "carte.ddd"), dest);
        Assert.True(File.Exists(dest));
        AppState.Reload();
        // The sample card gives 25 services under the default splitting mode.
        Assert.Equal("F100000047110100", AppState.Card.CardNumber);
        Assert.Equal(25, AppState.A.Services.Count);

        // Seven arbitrary bytes fail to parse: Import must throw before copying or registering
        // anything.
        var bad = Ddd(new byte[] { 1, 2, 3, 4, 5, 6, 7 }, "illisible.ddd");
        Assert.Throws<InvalidDataException>(() => AppState.Import(bad));
        Assert.Single(AppState.Store.Archives);
        Assert.False(File.Exists(Path.Combine(AppState.ArchiveDir, "illisible.ddd")));
    }

    [Fact]
    public void StartAndEveryMenuScreenWithACard()
    {
        Fresh();
        // In the test environment, PremierLancement leaves RaccourciCree false.
        Raccourci.PremierLancement();
        Assert.False(AppState.Store.Parametres.RaccourciCree);
        AppState.Store.Parametres.PremierDemarrageFait = false;
        // Show then Close fires FormClosed. The check below reads the flag back from the data file
        // rather than from memory, so it proves the value was saved.
        using (var first = new PremierDemarrageForm()) { first.Show(); first.Close(); }
        Assert.True(UserStore.Load(AppState.DataFile).Parametres.PremierDemarrageFait);
        using var form = new MainForm();
        // The finally block nulls the backing field of AppState's private static Changed event, so
        // MainForm's subscriptions do not reach later tests.
        try
        {
            // Menu buttons are the ones whose parent is the left-docked FlowLayoutPanel. 12 of
            // them are expected, one per screen in the checks table.
            var menu = All<Button>(form).Where(b => b.Parent is FlowLayoutPanel { Dock: DockStyle.Left }).ToList();
            Assert.Equal(12, menu.Count);
            // Each click replaces the single child of this fill-docked content panel.
            var content = form.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Fill);
            // Each screen is checked while shown: the next click disposes it.
            var checks = new Dictionary<string, Action<Control>>
            {
                ["AccueilScreen"] = s =>
                {
                    Assert.Contains(All<Label>(s), l => l.Text.StartsWith("DURAND Sophie    •    Carte n° F100000047110100"));
                    Assert.Equal(3, All<DataGridView>(s).Single().Rows.Count);
                    Assert.NotNull(All<WeekChartControl>(s).Single().Image);
                },
                ["LectureScreen"] = s => Assert.Contains("Lecteur de carte (simulé) 0", All<ComboBox>(s).Single().Items.Cast<string>()),
                ["ArchivesScreen"] = s => Assert.Equal("DURAND Sophie", All<DataGridView>(s).Single().Rows[0].Cells[2].Value),
                ["RapportsScreen"] = s => Assert.Equal(7, All<Button>(s).Count(b => b.Height == 110)),
                ["ActivitesScreen"] = s => Assert.Equal(new[] { "novembre 2026", "décembre 2026" }, All<DataGridView>(s).Single().Rows.Cast<DataGridViewRow>().Where(r => r.Tag is PeriodTotal { Services: > 0 }).Select(r => r.Cells[0].Value)),
                ["ActiviteJourScreen"] = s => Assert.Equal(7, All<TabControl>(s).Single().TabPages.Count),
                ["InfractionsScreen"] = s => Assert.NotEmpty(All<DataGridView>(s).Single().Rows),
                ["AjoutScreen"] = s => Assert.Single(All<DataGridView>(s)),
                ["FraisScreen"] = s => Assert.Equal(6, All<DataGridView>(s).First().Rows.Count),
                ["PaieScreen"] = s => Assert.Single(All<DataGridView>(s)),
                ["ParametresScreen"] = s => Assert.Same(AppState.Store.Parametres, All<PropertyGrid>(s).Single().SelectedObject),
                ["AProposScreen"] = s => Assert.Equal(2, All<Label>(s).Count(l => l.Text.Contains(Edition.Label + " (version " + Edition.Version) || l.Text.Contains(AppState.ArchiveDir))),
            };
            foreach (var b in menu)
            {
                // Invoking OnClick runs the button's Click handlers as a real click would.
                Raise(b, "OnClick", EventArgs.Empty);
                var screen = Assert.Single(content.Controls.Cast<Control>());
                Assert.IsAssignableFrom<Screen>(screen);
                Assert.DoesNotContain(All<Label>(screen), l => l.Text.StartsWith("Aucune donnée"));
                // Indexing by type name throws KeyNotFoundException for an unexpected screen, or
                // for one shown a second time, since its entry is removed right after.
                checks[screen.GetType().Name](screen);
                checks.Remove(screen.GetType().Name);
            }
            // An empty table means all 12 screens were shown exactly once.
            Assert.Empty(checks);
        }
        finally { typeof(AppState).GetField("Changed", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null); }
    }

    [Fact]
    public void ScreensWithoutACardShowTheImportPrompt()
    {
        // Without a card, the seven screens that read card data show the import prompt. The five
        // others (reading, archives, manual entry, settings, about) must not.
        Fresh(card: false);
        foreach (var s in new Screen[] { new AccueilScreen(), new RapportsScreen(), new ActivitesScreen(), new ActiviteJourScreen(), new InfractionsScreen(), new FraisScreen(), new PaieScreen() })
            Assert.Contains(All<Label>(s), l => l.Text.StartsWith("Aucune donnée pour l'instant."));
        foreach (var s in new Screen[] { new LectureScreen(), new ArchivesScreen(), new AjoutScreen(), new ParametresScreen(), new AProposScreen() })
            Assert.DoesNotContain(All<Label>(s), l => l.Text.StartsWith("Aucune donnée"));
    }

    [Fact]
    public void ReportViewerPreviewsThePages()
    {
        Fresh();
        // Builds a recap for the sample card's first month and expects at least one PictureBox in
        // the viewer to hold a rendered page.
        using var v = new ReportViewer(Reports.Recap(AppState.A, new DateTime(2026, 11, 1), new DateTime(2026, 11, 30)), "Recap_test");
        Assert.Contains(All<PictureBox>(v), p => p.Image != null);
    }

    [Fact]
    public void FraisCellEditIsStoredForItsDay()
    {
        Fresh();
        var g = All<DataGridView>(new FraisScreen()).First(x => x.Columns.Contains("Carburant"));
        // Both "12.50" and "12,50" must be stored as 12.50, so either decimal separator is
        // accepted. The grid's first two rows are the first two days shown.
        g.Rows[0].Cells["Carburant"].Value = "12.50";
        g.Rows[1].Cells["Carburant"].Value = "12,50";
        g.Rows[1].Cells["CasseCroute"].Value = false;
        // Reads the file, not memory, so each cell edit must be saved without an explicit Save.
        // Row 0 keeps CasseCroute true from its suggestion, and row 1 keeps the unchecked box.
        var saved = UserStore.Load(AppState.DataFile).Frais;
        Assert.Equal(new[] { (new DateTime(2026, 12, 1), 12.50m, true), (new DateTime(2026, 12, 2), 12.50m, false) },
            saved.Select(f => (f.Date, f.Carburant, f.CasseCroute)).OrderBy(x => x.Date).ToArray());
    }

    [Fact]
    public void ManualSegmentChangesTheTimelineAfterReload()
    {
        Fresh();
        var day = new DateTime(2026, 11, 8);
        // This day has no card activity, so the 8h–12h manual Travail segment alone makes one
        // fully manual service of 240 minutes.
        Assert.Empty(AppState.A.ServicesIn(day, day));
        AppState.Store.ActivitesManuelles.Add(new ManualSegment { Start = day.AddHours(8), End = day.AddHours(12), Activite = Act.Travail, Note = "chrono en panne" });
        AppState.Save(); AppState.Reload();
        var sv = Assert.Single(AppState.A.ServicesIn(day, day));
        Assert.True(sv.AllManual);
        Assert.Equal(240, sv.Travail);
        // Column 5 of the AjoutScreen grid holds the segment's note.
        Assert.Contains(All<DataGridView>(new AjoutScreen()).Single().Rows.Cast<DataGridViewRow>(), r => r.Cells[5].Value as string == "chrono en panne");
    }

    [Fact]
    public void ChangedSettingIsSavedAndReachesTheAnalyzer()
    {
        Fresh();
        Assert.Equal(25, AppState.A.Services.Count);
        var grid = All<PropertyGrid>(new ParametresScreen()).Single();
        // The setting is changed directly, and Raise then fires the grid's change event. The old
        // value passed in the event args only fills that parameter.
        AppState.Store.Parametres.Decoupage = SplitMode.Calendaire;
        Raise(grid, "OnPropertyValueChanged", new PropertyValueChangedEventArgs(null, SplitMode.AuVoyage));
        Assert.Equal(SplitMode.Calendaire, UserStore.Load(AppState.DataFile).Parametres.Decoupage);
        // Calendar splitting cuts the sample's services at midnight, doubling them from 25 to 50.
        Assert.Equal(50, AppState.A.Services.Count);
    }
}
