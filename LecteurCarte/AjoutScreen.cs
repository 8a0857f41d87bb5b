using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using TachoCore;

namespace LecteurCarte;

/// <summary>
/// Screen for manual activity periods and day codes; these entries live in the user store, apart
/// from the card data, and every change saves then reloads the app state.
/// </summary>
public class AjoutScreen : Screen
{
    public AjoutScreen() : base("Ajout activité (saisie manuelle)")
    {
        var st = AppState.Store;

        Top(Ui.L("Les saisies manuelles sont enregistrées à part : la carte et les fichiers légaux ne sont JAMAIS modifiés.\n" +
                 "Dans les rapports : journée entièrement ajoutée = jaune, journée corrigée = rouge.", Ui.Base, Color.DarkRed));

        // activity row
        var d1 = Ui.D(DateTime.Today); var h1 = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 90, Font = Ui.Base, Value = DateTime.Today.AddHours(19) };
        var d2 = Ui.D(DateTime.Today.AddDays(1)); var h2 = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 90, Font = Ui.Base, Value = DateTime.Today.AddHours(6) };
        var type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.Base, Width = 150 };
        type.Items.AddRange(new object[] { "Repos / pause", "Disponibilité", "Travail", "Conduite" }); type.SelectedIndex = 2;
        var note = new TextBox { Width = 260, Font = Ui.Base,
#if NET
            PlaceholderText = "Motif (ex. chrono en panne)"
#endif
        };
        var g = Ui.Grid();
        Top(Ui.L("Activité manuelle", Ui.Big));
        Top(Ui.Row(Ui.L("Du"), d1, h1, Ui.L("au"), d2, h2, type, note, Ui.B("Ajouter", (_, _) =>
        {
            // The date picker gives the day and the time picker gives the time; only the date part
            // and the time part are combined, so 19:00 today to 06:00 tomorrow makes an 11-hour
            // period.
            var s = d1.Value.Date + h1.Value.TimeOfDay; var e = d2.Value.Date + h2.Value.TimeOfDay;
            // A zero or negative length is refused, so every stored segment has End after Start.
            if (e <= s) { MessageBox.Show("La fin doit être après le début."); return; }
            // The cast relies on the combo order matching the Act values 0 to 3; reordering the
            // items changes which activity gets saved.
            st.ActivitesManuelles.Add(new ManualSegment { Start = s, End = e, Activite = (Act)type.SelectedIndex, Note = note.Text });
            AppState.Save(); AppState.Reload();
        })));

        // day code
        var dc = Ui.D(DateTime.Today);
        var code = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.Base, Width = 280 };
        foreach (var (c, l) in UserStore.DayCodes) code.Items.Add(c + " — " + l);
        // Index 3 assumes UserStore.DayCodes has at least four entries.
        code.SelectedIndex = 3;
        Top(Ui.L("Code journée", Ui.Big));
        Top(Ui.Row(Ui.L("Date"), dc, code, Ui.B("Ajouter le code", (_, _) =>
        {
            // The combo items were added in DayCodes order, so the selected index maps straight
            // back to its code.
            st.CodesJournee.Add(new DayCode { Date = dc.Value.Date, Code = UserStore.DayCodes[code.SelectedIndex].Code });
            AppState.Save(); AppState.Reload();
        }), Ui.B("Supprimer la ligne sélectionnée", (_, _) =>
        {
            if (g.SelectedRows.Count == 0) return;
            // Each row's Tag holds the stored object itself, so removal matches that exact
            // instance.
            var x = g.SelectedRows[0].Tag;
            if (MessageBox.Show("Supprimer cette saisie manuelle ?", "Confirmer", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            if (x is ManualSegment m) st.ActivitesManuelles.Remove(m);
            else if (x is DayCode d) st.CodesJournee.Remove(d);
            AppState.Save(); AppState.Reload();
        })));

        Fill(g);
        Ui.Cols(g, "Type", "Début", "Fin", "Durée", "Activité / code", "Motif");
        foreach (var m in st.ActivitesManuelles.OrderBy(x => x.Start))
        {
            int r = g.Rows.Add("Activité", m.Start.ToString("dd/MM/yyyy HH:mm"), m.End.ToString("dd/MM/yyyy HH:mm"),
                Fmt.H((m.End - m.Start).TotalMinutes), Codes.ActName(m.Activite), m.Note);
            g.Rows[r].Tag = m;
        }
        foreach (var d in st.CodesJournee.OrderBy(x => x.Date))
        {
            // An unknown code gives a default tuple, so its label comes out null and the row shows
            // only the code and the dash.
            int r = g.Rows.Add("Code journée", d.Date.ToString("dd/MM/yyyy"), "", "", d.Code + " — " + UserStore.DayCodes.FirstOrDefault(x => x.Code == d.Code).Libelle, "");
            g.Rows[r].Tag = d;
            Ui.Paint(g.Rows[r], Ui.Yellow, false);
        }
    }
}
