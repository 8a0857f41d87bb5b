/*
 * Edits the daily road-expense allowances over a chosen date range in an editable grid, with a
 * second grid docked below that shows the totals in matching columns. Render builds one row per
 * day and tags it with its date. Each row's values come from the stored entry for that day if
 * there is one, else from AppState.A.FraisFor for that day's service, else from an empty day. When
 * a cell is edited, the value is committed at once and read back through FraisRow. It is then
 * copied onto the stored entry, which is created on first edit, and the store is saved.
 * FraisTotaux then recomputes both total rows and the summary label.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using TachoCore;

namespace LecteurCarte;

public class FraisScreen : Screen
{
    /// <summary>
    /// Props, Heads and Tips are parallel by index. Every Props name must be a bool property of
    /// FraisJour, because Render and FraisRow reach those properties by reflection.
    /// </summary>
    static readonly string[] Props = { "RepasUnique", "RepasUniqueNuit", "CasseCroute", "PetitDejeuner", "RepasMidi", "RepasSoir", "Decoucher1Repas", "Decoucher2Repas" };
    static readonly string[] Heads = { "Repas\nunique", "R.U.\nnuit", "Casse-\ncroûte", "Petit-\ndéj.", "Repas\nmidi", "Repas\nsoir", "Déc.\n1 repas", "Déc.\n2 repas" };
    static readonly string[] Tips = { "Repas unique", "Repas unique de nuit", "Casse-croûte (panier de nuit)", "Petit-déjeuner / indemnité spéciale", "Repas de midi", "Repas du soir", "Grand déplacement : 1 repas + 1 découcher", "Grand déplacement : 2 repas + 1 découcher" };
    /// <summary>
    /// These names are read by reflection as decimal properties of FraisJour; Render casts them to
    /// decimal, so each must be a decimal property.
    /// </summary>
    static readonly string[] Money = { "FraisReels", "Carburant", "Peage", "Divers" };

    public FraisScreen() : base("Frais de route")
    {
        if (!NeedCard()) return;
        var (defDu, defAu) = AppState.DefaultRange();
        var du = Ui.D(defDu); var au = Ui.D(defAu);
        // While Render fills the grid this flag is true, so CellValueChanged ignores those writes
        // instead of saving every displayed day into the store.
        bool loading = false;
        var g = Ui.Grid(); g.ReadOnly = false;
        // Le tableau TOTAL est un grid séparé superposé en bas, avec LE MÊME jeu de colonnes :
        // ses largeurs sont recopiées depuis le tableau des saisies.
        var tot = Ui.Grid();
        tot.Dock = System.Windows.Forms.DockStyle.Bottom;
        tot.ColumnHeadersVisible = false;
        tot.ScrollBars = System.Windows.Forms.ScrollBars.None;
        tot.Enabled = true;
        tot.ReadOnly = true;
        var resume = new Label { Dock = DockStyle.Bottom, AutoSize = false, Height = 64, Font = new Font("Segoe UI", 13, FontStyle.Bold), Padding = new Padding(6, 6, 6, 6), TextAlign = ContentAlignment.MiddleLeft };

        Top(Ui.Row(Ui.L("Du"), du, Ui.L("au"), au, Ui.B("Afficher", (_, _) => Render()),
            Ui.B("Remettre la suggestion automatique (lignes sélectionnées)", (_, _) =>
            {
                foreach (DataGridViewRow r in g.SelectedRows)
                {
                    if (r.Tag is not DateTime d) continue;
                    // Dropping the stored entry makes the next Render fall back to the FraisFor
                    // suggestion, or to an empty day when there is no service.
                    AppState.Store.Frais.RemoveAll(x => x.Date.Date == d);
                }
                AppState.Save(); AppState.Reload();
            })));
        var help = Ui.L("Cochez / décochez les cases : chaque modification est enregistrée et les totaux en bas se mettent à jour. " +
            "Suggestion automatique : casse-croûte + petit-déjeuner pour chaque service de nuit ; découcher quand le repos qui suit est pris hors domicile. " +
            "Passez la souris sur un en-tête pour son intitulé complet.", Ui.Small, Color.DimGray);
        help.MaximumSize = new Size(1600, 0);
        Top(help);
        // The help text wraps at the window width minus 40 pixels, and never at less than 300.
        Resize += (_, _) => help.MaximumSize = new Size(Math.Max(300, Width - 40), 0);
        Fill(g); // se remplit, donc visible sans fenêtre maximisée

        // résumé + totaux par-dessus en bas
        Controls.Add(tot);
        Controls.Add(resume);
        // WinForms docks controls from the back of the z-order forward. Bringing g to the front
        // last makes it fill only what remains after tot takes the very bottom and resume sits
        // just above it.
        tot.BringToFront(); resume.BringToFront(); g.BringToFront();

        g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        g.Columns.Add("Date", "Date");
        g.Columns.Add("Service", "Service");
        foreach (DataGridViewColumn c in new[] { g.Columns[0], g.Columns[1] })
        {
            c.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            c.MinimumWidth = 120;
            c.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        }
        for (int i = 0; i < Props.Length; i++)
        {
            g.Columns.Add(new DataGridViewCheckBoxColumn { Name = Props[i], HeaderText = Heads[i], ToolTipText = Tips[i], FillWeight = 70 });
        }
        foreach (var (col, head) in Money.Zip(new[] { "Frais\nréels €", "Carb.\n€", "Péage\n€", "Divers\n€" }))
        {
            g.Columns.Add(col, head);
            g.Columns[col].FillWeight = 70;
            g.Columns[col].ToolTipText = head.Replace("\n", " ");
        }
        g.Columns.Add("Origine", "Découcher :\norigine");
        g.Columns["Origine"].ReadOnly = true;
        g.Columns["Origine"].FillWeight = 200;
        // Only the checkbox and money columns stay editable.
        g.Columns[0].ReadOnly = g.Columns[1].ReadOnly = true;

        // Tableau du TOTAL calqué à l'identique sur celui des saisies (mêmes noms = mêmes
        // largeurs ensuite) : les TOTAL et les points de saisie forment des colonnes alignées.
        foreach (DataGridViewColumn c in g.Columns)
        {
            // The columns are added with the same names in the same order, so index i in tot is
            // always the column at index i in g; copierLargeurs depends on this.
            var tc = new DataGridViewTextBoxColumn { Name = c.Name, AutoSizeMode = DataGridViewAutoSizeColumnMode.None };
            tot.Columns.Add(tc);
        }
        tot.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        tot.Height = 72;
        void copierLargeurs()
        {
            for (int i = 0; i < g.Columns.Count; i++) tot.Columns[i].Width = g.Columns[i].Width;
            // The scroll offset is copied too, so the totals stay under their columns when g
            // scrolls sideways.
            tot.HorizontalScrollingOffset = g.HorizontalScrollingOffset;
        }
        g.ColumnWidthChanged += (_, _) => copierLargeurs();
        g.Scroll += (_, _) => copierLargeurs();
        g.SizeChanged += (_, _) => copierLargeurs();

        void UpdateTotals()
        {
            // Totaux calculés par le moteur du Core (FraisTotaux).
            var jours = g.Rows.Cast<DataGridViewRow>().Select(FraisRow);
            var tt = FraisTotaux.Of(jours, AppState.Store.Parametres);

            tot.Rows.Clear();
            // The first row holds counts per allowance and the money totals; the second holds the
            // amount per allowance. The Origine column carries the label and the total of the
            // allowances.
            var lab = new object[g.Columns.Count]; var val = new object[g.Columns.Count];
            lab[0] = "TOTAL"; lab[1] = "nombre";
            val[0] = ""; val[1] = "montant";
            foreach (var p in Props)
            {
                int i = g.Columns[p].Index;
                lab[i] = tt.Nombre[p].ToString(); val[i] = Fmt.Eur(tt.Montant[p]);
            }
            lab[g.Columns["FraisReels"].Index] = Fmt.Eur(tt.FraisReels);
            lab[g.Columns["Carburant"].Index] = Fmt.Eur(tt.Carburant);
            lab[g.Columns["Peage"].Index] = Fmt.Eur(tt.Peage);
            lab[g.Columns["Divers"].Index] = Fmt.Eur(tt.Divers);
            lab[g.Columns["Origine"].Index] = "Indemnités :"; val[g.Columns["Origine"].Index] = Fmt.Eur(tt.TotalIndemnites);
            int r1 = tot.Rows.Add(lab), r2 = tot.Rows.Add(val);
            foreach (var r in new[] { r1, r2 }) Ui.Paint(tot.Rows[r], Ui.Blue, true);
            tot.ClearSelection();

            resume.Text = tt.Resume();
            resume.BackColor = Ui.Blue; resume.ForeColor = Ui.Fg;
            copierLargeurs();
        }

        void Render()
        {
            loading = true;
            g.Rows.Clear();
            // The day range is inclusive. If au is before du, no rows are added, and the totals
            // are computed over nothing.
            for (var d = du.Value.Date; d <= au.Value.Date; d = d.AddDays(1))
            {
                var s = AppState.A.Services.FirstOrDefault(s => s.Date == d);
                var ex = AppState.Store.Frais.FirstOrDefault(x => x.Date.Date == d);
                // A stored entry wins over the automatic suggestion, even when it agrees with it.
                FraisJour f = ex ?? (s != null ? AppState.A.FraisFor(s) : new FraisJour { Date = d });
                var cells = new System.Collections.Generic.List<object>
                {
                    d.ToString("ddd dd/MM", Fmt.Fr), s != null ? Fmt.HH(s.Start) + " → " + Fmt.HH(s.End) : ""
                };
                foreach (var p in Props) cells.Add(typeof(FraisJour).GetProperty(p).GetValue(f));
                foreach (var m in Money) cells.Add(((decimal)typeof(FraisJour).GetProperty(m).GetValue(f)).ToString("0.00"));
                // This is true exactly when ex is not null.
                var manuel = AppState.Store.Frais.Any(x => x.Date.Date == d);
                // An overnight stay shows where it came from. Manual entries say so, and automatic
                // ones show the detection note with its fixed prefix removed.
                cells.Add(f.Decoucher1Repas || f.Decoucher2Repas ? (manuel ? "Saisie manuelle" : "Auto : " + f.Note.Replace("Découcher détecté : ", "")) : "");
                int r = g.Rows.Add(cells.ToArray()); g.Rows[r].Tag = d;
                // Overnight days are painted red, and days with no service grey.
                if (f.Decoucher1Repas || f.Decoucher2Repas) Ui.Paint(g.Rows[r], Ui.Red, false);
                else if (s == null) Ui.Paint(g.Rows[r], Ui.Grey, false);
            }
            loading = false;
            UpdateTotals();
        }

        // A checkbox change would otherwise be committed only when the cell loses focus.
        // Committing while it is dirty makes CellValueChanged fire on the click itself.
        g.CurrentCellDirtyStateChanged += (_, _) => { if (g.IsCurrentCellDirty) g.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        g.CellValueChanged += (_, e) =>
        {
            // Header rows and rows being filled by Render are skipped.
            if (loading || e.RowIndex < 0 || g.Rows[e.RowIndex].Tag is not DateTime d) return;
            var store = AppState.Store;
            var f = store.Frais.FirstOrDefault(x => x.Date.Date == d);
            if (f == null)
            {
                var s = AppState.A.Services.FirstOrDefault(s => s.Date == d);
                // On first edit the new entry starts from the suggestion, so it keeps that
                // suggestion's Date and Note, while its Props and Money values are overwritten
                // below.
                f = s != null ? AppState.A.FraisFor(s) : new FraisJour { Date = d };
                store.Frais.Add(f);
            }
            var row = FraisRow(g.Rows[e.RowIndex]);
            // Only the Props and Money properties are copied from the row; Note and Date stay as
            // stored.
            foreach (var p in Props.Concat(Money)) typeof(FraisJour).GetProperty(p).SetValue(f, typeof(FraisJour).GetProperty(p).GetValue(row));
            AppState.Save(); UpdateTotals();
        };
        Render();
    }

    // Lecture des cases/cellules d'une ligne du grid vers le modèle Core
    // (la colonne « Origine » est en lecture seule : pas de propriété).
    internal static FraisJour FraisRow(DataGridViewRow r)
    {
        // The returned day has no Date. Callers use it only for its allowance flags and amounts.
        var f = new FraisJour();
        foreach (var p in Props)
        {
            var v = r.Cells[p].Value;
            // A null or non-bool cell counts as unticked.
            typeof(FraisJour).GetProperty(p).SetValue(f, v is bool b && b);
        }
        foreach (var m in Money)
        {
            // Dots become commas before the parse with the French culture, so "12.5" becomes
            // "12,5" and reads as 12.5. Text that fails to parse leaves x at 0, so it counts as
            // 0.00.
            decimal.TryParse(Convert.ToString(r.Cells[m].Value)?.Replace('.', ','), System.Globalization.NumberStyles.Any, Fmt.Fr, out var x);
            typeof(FraisJour).GetProperty(m).SetValue(f, x);
        }
        return f;
    }
}
