/*
 * Three WinForms screens show data from the loaded driver card, and each one stops building when
 * NeedCard() fails. The period screen lists totals from AppState.A.Periods for a date range and an
 * overtime mode, and draws its own cumulative bar in the last column. The day screen shows a week
 * chart above tabs of timeline segments, vehicles, events, faults, infractions, conditions and
 * places, all filtered to the same week. The infractions screen lists InfractionChecker results
 * for a chosen range and can open a printable report. Each screen rebuilds its grid through a
 * local Refresh that reads the pickers again.
 */
using TachoCore;

namespace LecteurCarte;

public class ActivitesScreen : Screen
{
    public ActivitesScreen() : base("Activités")
    {
        // With no card the constructor returns early, so the screen keeps only its title and gets
        // no controls or handlers.
        if (!NeedCard()) return;
        var (from, to) = AppState.DefaultRange();
        // The start picker opens two months before the default range, so this screen first covers
        // a longer span than the infractions screen.
        var du = Ui.D(from.AddMonths(-2)); var au = Ui.D(to);
        var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.Base, Width = 150 };
        mode.Items.AddRange(new object[] { "Semaine", "Quatorzaine", "Mois" });
        // The combo items must stay in the order of the OvertimeMode values, because the saved
        // mode is cast to an index here and the index is cast back in Refresh and in the paint
        // switch.
        mode.SelectedIndex = (int)AppState.Store.Parametres.Mode;
        var g = Ui.Grid();

        void Refresh()
        {
            g.Rows.Clear();
            // Picker values are cut to dates, and the mode is read at each refresh, so changing
            // the combo alone does not regroup the rows until Afficher is pressed.
            foreach (var p in AppState.A.Periods(du.Value.Date, au.Value.Date, (OvertimeMode)mode.SelectedIndex))
            {
                // The last value is an empty placeholder for the Cumul column, which is drawn in
                // CellPainting instead of shown as text; the Férié cell adds public holidays and
                // the first of May together.
                int r = g.Rows.Add(p.Label, Fmt.H(p.Conduite), Fmt.H(p.Travail), Fmt.H(p.Dispo), Fmt.H(p.Effectif), Fmt.H(p.Nuit),
                    Fmt.H(p.Dimanche), Fmt.H(p.Ferie + p.PremierMai), Fmt.H(p.Hs1), Fmt.H(p.Hs2), "");
                // The PeriodTotal is kept on the row so the painter can read it without computing
                // it again.
                g.Rows[r].Tag = p;
                // HS 50 % wins: a period with any second-tier overtime turns red even if it also
                // has first-tier overtime.
                if (p.Hs2 > 0) Ui.Paint(g.Rows[r], Ui.Red); else if (p.Hs1 > 0) Ui.Paint(g.Rows[r], Ui.Yellow);
            }
        }

        Top(Ui.Row(Ui.L("Par"), mode, Ui.L("du"), du, Ui.L("au"), au, Ui.B("Afficher", (_, _) => Refresh())));
        Top(Ui.L("Barre de cumul : trait orange = début HS 25 %, trait rouge = début HS 50 %. Dimanche et fériés : heures travaillées ces jours-là (découpées à l'heure réelle).", Ui.Small, System.Drawing.Color.DimGray));
        Fill(g);
        Ui.Cols(g, new[] { "Période", "Conduite", "Travail", "Dispo", "Total", "Nuit", "Dimanche", "Férié", "HS 25 %", "HS 50 %", "Cumul" });
        g.Columns[0].FillWeight = 160; g.Columns[10].FillWeight = 220;
        g.CellPainting += (s, e) =>
        {
            // Only data cells of the Cumul column that carry a PeriodTotal tag are painted here;
            // header and other cells keep the default painting.
            if (e.ColumnIndex != 10 || e.RowIndex < 0 || g.Rows[e.RowIndex].Tag is not PeriodTotal p) return;
            e.PaintBackground(e.CellBounds, true);
            (double h1, double h2, double max) = mode.SelectedIndex switch
            {
                0 => (AppState.A.S.Hs1Semaine, AppState.A.S.Hs2Semaine, AppState.A.S.MaxSemaine),
                1 => (AppState.A.S.Hs1Quatorzaine, AppState.A.S.Hs2Quatorzaine, AppState.A.S.MaxQuatorzaine),
                _ => (AppState.A.S.Hs1Mois, AppState.A.S.Hs2Mois, AppState.A.S.MaxMois),
            };
            // The bar is inset 4 px across and 7 px down, so the threshold ticks, which reach 3 px
            // past it, stay inside the cell.
            var bar = System.Drawing.Rectangle.Inflate(e.CellBounds, -4, -7);
            // Effectif is in minutes and is divided by 60 to compare with hour thresholds; past
            // the first threshold the fill takes the driving colour. The width is capped at full:
            // with max 48, 2400 minutes = 40 h fills 40/48 ≈ 83 % of the bar.
            using (var br = new System.Drawing.SolidBrush(p.Effectif / 60.0 > h1 ? Ui.CConduite : Ui.CTravail))
                e.Graphics.FillRectangle(br, bar.X, bar.Y, (float)(bar.Width * Math.Min(1, (p.Effectif / 60.0) / max)), bar.Height);
            using (var pen = new System.Drawing.Pen(Ui.Line)) e.Graphics.DrawRectangle(pen, bar);
            // Each tick sits at its threshold's share of max: h1 = 35 with max 48 puts the orange
            // tick at about 73 % of the width.
            float x1 = bar.X + (float)(bar.Width * h1 / max), x2 = bar.X + (float)(bar.Width * h2 / max);
            using var op = new System.Drawing.Pen(System.Drawing.Color.Orange, 2); using var rp = new System.Drawing.Pen(System.Drawing.Color.Red, 2);
            e.Graphics.DrawLine(op, x1, bar.Y - 3, x1, bar.Bottom + 3);
            e.Graphics.DrawLine(rp, x2, bar.Y - 3, x2, bar.Bottom + 3);
            // Handled stops the grid from painting its default content over the bar.
            e.Handled = true;
        };
        Refresh();
    }
}

public class ActiviteJourScreen : Screen
{
    private DateTime week;
    /// <summary>
    /// These fields start as null! and are set only after the NeedCard check, so they stay null on
    /// a screen built without a card.
    /// </summary>
    private WeekChartControl chart = null!;
    private Settings st = null!;
    private Button toggle = null!;
    private TabControl tabs = null!;
    private DateTimePicker pick = null!;
    private SplitContainer split = null!;
    public ActiviteJourScreen() : base("Activité d'un conducteur")
    {
        if (!NeedCard()) return;
        var a = AppState.A;
        // The first week shown holds the last available date, or today when Available() returns
        // null.
        week = Analyzer.WeekStart(a.Available()?.To ?? DateTime.Today);
        pick = Ui.D(week);
        st = AppState.Store.Parametres;
        chart = new WeekChartControl();
        var top = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        top.Controls.Add(chart);
        tabs = new TabControl { Font = Ui.Base, Dock = DockStyle.Fill };
        split = new SplitContainer { Orientation = Orientation.Horizontal, Dock = DockStyle.Fill, SplitterWidth = 8 };
        split.Panel1.Controls.Add(top);
        split.Panel2.Controls.Add(tabs);

        void Refresh()
        {
            chart.SetDays(week, 7, st.VueNuit);
            // Refresh uses toggle, which is assigned only afterwards, so the first Refresh call
            // must come after that assignment.
            toggle.Text = st.VueNuit ? "🌙 Vue nuit (12h → 12h) — passer en vue jour" : "☀ Vue jour (0h → 24h) — passer en vue nuit";
            BuildTabs(tabs, week, week.AddDays(7));
        }
        // The night-view flag is flipped and saved before the chart is redrawn.
        toggle = Ui.B("", (_, _) => { st.VueNuit = !st.VueNuit; AppState.Save(); Refresh(); });
        // The week buttons only move the picker; its ValueChanged handler aligns the date with
        // WeekStart and runs the single refresh.
        Top(Ui.Row(Ui.B("◀ Semaine précédente", (_, _) => { week = week.AddDays(-7); pick.Value = week; }),
            Ui.L("Semaine du"), pick,
            Ui.B("Semaine suivante ▶", (_, _) => { week = week.AddDays(7); pick.Value = week; }),
            toggle));
        pick.ValueChanged += (_, _) => { week = Analyzer.WeekStart(pick.Value); Refresh(); };
        Fill(split);
        Refresh();
        // The splitter is placed on Load, when the container has its real height: 60 % of it with
        // a 150 px floor, so 700 px gives 420. Any exception from an out-of-range distance is
        // swallowed.
        Load += (_, _) => { try { split.SplitterDistance = Math.Max(150, (int)(split.Height * 0.6)); } catch { } };
    }

    /// <summary>
    /// All tabs are rebuilt for the half-open window [from, to); card timestamps are converted with
    /// a.Local before the comparison, while timeline segments are compared as they are.
    /// </summary>
    private static void BuildTabs(TabControl tabs, DateTime from, DateTime to)
    {
        var a = AppState.A;
        bool Pick(DateTime t) { var l = a.Local(t); return l >= from && l < to; }
        DataGridView Tab(string name, string[] cols)
        {
            var page = new TabPage(name); var g = Ui.Grid(); Ui.Cols(g, cols); page.Controls.Add(g); tabs.TabPages.Add(page); return g;
        }
        tabs.TabPages.Clear();

        // Changements d'activité
        var tAct = Tab("Changement d'activité", new[] { "Début", "Fin", "Durée", "Activité", "Origine" });
        // Any segment that overlaps the window is listed with its full start and end, even when it
        // crosses the week boundary.
        foreach (var s in a.Timeline.Where(s => s.End > from && s.Start < to))
        {
            int r = tAct.Rows.Add(s.Start.ToString("ddd dd/MM HH:mm", Fmt.Fr), s.End.ToString("ddd dd/MM HH:mm", Fmt.Fr), Fmt.H(s.Min),
                Codes.ActName(s.Act), s.Manual ? "Saisie manuelle" : (s.CardOut ? "Carte retirée" : "Carte"));
            if (s.Manual) Ui.Paint(tAct.Rows[r], Ui.Yellow);
        }
        // Véhicules
        var tV = Tab("Véhicules utilisés", new[] { "Date début", "Date fin", "Km début", "Km fin", "Km", "Immatriculation", "VIN" });
        var dc = AppState.Card;
        // Vehicle uses that overlap the window are kept; with no card, these tabs get the empty
        // sequence and stay blank.
        foreach (var v in dc?.Vehicles.Where(v => a.Local(v.LastUse) >= from && a.Local(v.FirstUse) < to) ?? Enumerable.Empty<VehicleUse>())
            tV.Rows.Add(Ui.Loc(v.FirstUse), Ui.Loc(v.LastUse), v.OdoBegin, v.OdoEnd, v.Km, v.Nation + " " + v.Registration, v.Vin);
        // Événements
        var tE = Tab("Événements", new[] { "Début", "Fin", "Événement", "Véhicule" });
        // Events and faults are kept by their start time only.
        foreach (var e in dc?.Events.Where(e => Pick(e.BeginUtc)) ?? Enumerable.Empty<EventRec>())
            tE.Rows.Add(Ui.Loc(e.BeginUtc), Ui.Loc(e.EndUtc), e.Label, e.Registration);
        var tF = Tab("Dysfonctionnements", new[] { "Début", "Fin", "Défaillance", "Véhicule" });
        foreach (var e in dc?.Faults.Where(e => Pick(e.BeginUtc)) ?? Enumerable.Empty<EventRec>())
            tF.Rows.Add(Ui.Loc(e.BeginUtc), Ui.Loc(e.EndUtc), e.Label, e.Registration);
        var tI = Tab("Infractions", new[] { "Début", "Fin", "Nature", "Dépassement", "Gravité" });
        // to is exclusive here, so one day is taken off to pass the week's last day, in the same
        // date-to-date form that the infractions screen passes.
        foreach (var inf in InfractionChecker.Check(a, from, to.AddDays(-1)))
        {
            int r = tI.Rows.Add(inf.Start.ToString("dd/MM HH:mm"), inf.End.ToString("dd/MM HH:mm"), inf.Nature, Fmt.H(inf.DureeMin), inf.Gravite);
            // The Gravite text picks the colour; any other value gets the surface colour.
            Ui.Paint(tI.Rows[r], inf.Gravite == "Infraction" ? Ui.Red : (inf.Gravite == "Avertissement" ? Ui.Yellow : Ui.Surface));
        }
        var tSc = Tab("Conditions spéciales", new[] { "Date", "Condition" });
        foreach (var s in dc?.Conditions.Where(s => Pick(s.TimeUtc)) ?? Enumerable.Empty<SpecialCondition>()) tSc.Rows.Add(Ui.Loc(s.TimeUtc), s.Label);
        var tPl = Tab("Lieux", new[] { "Date", "Type", "Pays", "Région", "Km" });
        foreach (var p in dc?.Places.Where(p => Pick(p.TimeUtc)) ?? Enumerable.Empty<PlaceRec>())
            tPl.Rows.Add(Ui.Loc(p.TimeUtc), p.EntryLabel, p.Country, p.Region, p.Odometer);
    }
}

public class InfractionsScreen : Screen
{
    public InfractionsScreen() : base("Infractions")
    {
        if (!NeedCard()) return;
        var (from, to) = AppState.DefaultRange();
        var du = Ui.D(from); var au = Ui.D(to);
        var g = Ui.Grid();
        void Refresh()
        {
            g.Rows.Clear();
            foreach (var c in InfractionChecker.Check(AppState.A, du.Value.Date, au.Value.Date))
            {
                int r = g.Rows.Add(c.Start.ToString("dd/MM/yy HH:mm"), c.End.ToString("dd/MM/yy HH:mm"), c.Nature, Fmt.H(c.DureeMin), c.Gravite, c.Detail);
                Ui.Paint(g.Rows[r], c.Gravite == "Infraction" ? Ui.Red : (c.Gravite == "Avertissement" ? Ui.Yellow : Ui.Surface));
            }
            // When no results come back, a single message row stands in for the empty grid.
            if (g.Rows.Count == 0) g.Rows.Add("", "", "Aucune infraction détectée", "", "", "");
        }
        Top(Ui.Row(Ui.L("Du"), du, Ui.L("au"), au, Ui.B("Rechercher", (_, _) => Refresh()),
            Ui.B("Imprimer / PDF", (_, _) => new ReportViewer(Reports.InfractionsReport(AppState.A, du.Value.Date, au.Value.Date), $"Infractions_{du.Value:yyyyMMdd}").Show())));
        Top(Ui.L("Rouge = infraction, jaune = avertissement, blanc = information. Contrôle indicatif (règlement CE 561/2006 + code des transports).", Ui.Small, System.Drawing.Color.DimGray));
        Fill(g);
        Ui.Cols(g, new[] { "Début", "Fin", "Nature", "Dépassement", "Gravité", "Détail" });
        g.Columns[2].FillWeight = 260; g.Columns[5].FillWeight = 200;
        Refresh();
    }
}
