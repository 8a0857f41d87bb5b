/*
 * Lets the user copy a month's payslip figures into numeric fields, keeps one record per month in
 * AppState.Store.Bulletins, and compares it line by line with what BulletinCompare computes from
 * AppState.A. Picking a month reloads that month's saved record. Compare overwrites the record,
 * saves, fills the grid and warns when the card data does not span the month.
 */
using TachoCore;

namespace LecteurCarte;

public class PaieScreen : Screen
{
    public PaieScreen() : base("Contrôle de la fiche de paie")
    {
        // When NeedCard() returns false the constructor stops here, so no fields, handlers or grid
        // are created.
        if (!NeedCard()) return;
        var st = AppState.Store;

        var mois = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "MMMM yyyy", ShowUpDown = true,
            Font = Ui.Base, Width = 180, Value = DateTime.Today.AddMonths(-1) };
        // Hour fields keep two decimals; the three allowance counts take whole numbers up to 31.
        NumericUpDown hb = Champ(400), h25 = Champ(100), h50 = Champ(100), hn = Champ(300), cc = Champ(31, 0), pd = Champ(31, 0), dec = Champ(31, 0);
        var decal = new CheckBox { Text = "Primes (nuit, paniers, découchers) payées avec un mois de décalage", Checked = true, AutoSize = true, Font = Ui.Base };
        var g = Ui.Grid(); Ui.Cols(g, "Ligne", "Calculé (carte + saisies)", "Fiche de paie", "Écart");
        var info = Ui.L("", Ui.Small, Color.DimGray);

        void Charger()
        {
            string m = mois.Value.ToString("yyyy-MM");
            var b = st.Bulletins.FirstOrDefault(x => x.Mois == m);
            // With nothing saved for this month, the fields keep whatever they last showed.
            if (b == null) return;
            hb.Value = (decimal)b.HeuresBase; h25.Value = (decimal)b.Hs25; h50.Value = (decimal)b.Hs50; hn.Value = (decimal)b.HeuresNuit;
            cc.Value = b.CasseCroute; pd.Value = b.PetitDejeuner; dec.Value = b.Decoucher; decal.Checked = b.PrimesDecalees;
        }

        void Comparer()
        {
            string m = mois.Value.ToString("yyyy-MM");
            // Removing before adding keeps at most one payslip per "yyyy-MM" key, so comparing
            // again replaces the earlier entry.
            st.Bulletins.RemoveAll(x => x.Mois == m);
            var b = new Bulletin { Mois = m, HeuresBase = (double)hb.Value, Hs25 = (double)h25.Value, Hs50 = (double)h50.Value,
                HeuresNuit = (double)hn.Value, CasseCroute = (int)cc.Value, PetitDejeuner = (int)pd.Value,
                Decoucher = (int)dec.Value, PrimesDecalees = decal.Checked };
            st.Bulletins.Add(b); AppState.Save();
            g.Rows.Clear();
            foreach (var l in BulletinCompare.Compare(AppState.A, b))
            {
                int i = g.Rows.Add(l.Ligne, l.Calcule, l.Bulletin, l.Ecart);
                // Lines that BulletinCompare marks as not Ok are painted red.
                Ui.Paint(g.Rows[i], l.Ok ? Ui.Surface : Ui.Red);
            }
            // Informer si les données de la carte ne couvrent pas tout le mois du bulletin :
            // sinon les écarts des heures/nuit/paniers sont trompeurs.
            var dispo = AppState.A.Available();
            // This is the first day of the month at midnight; for February in a non-leap year,
            // AddMonths(1).AddDays(-1) below gives 28 February as the last day that must be
            // covered.
            var debMois = DateTime.ParseExact(b.Mois, "yyyy-MM", null);
            // The card data counts as covering the month only when it starts on or before the
            // first of the month and reaches its last day. When Available() has no value, the
            // warning shows with empty dates.
            info.Text = (dispo.HasValue && dispo.Value.From <= debMois && dispo.Value.To >= debMois.AddMonths(1).AddDays(-1))
                ? "Comparaison indicative : vérifiez aussi les taux et montants sur le bulletin."
                : $"⚠ Les données ne couvrent pas tout le mois ({dispo?.From:dd/MM} → {dispo?.To:dd/MM}) : importez les archives manquantes pour une comparaison complète.";
        }

        // Loads the default month once now, then again on every month change.
        mois.ValueChanged += (_, _) => Charger();
        Charger();

        Top(Ui.L("Recopiez les valeurs de votre bulletin (heures en décimal, ex. 151,67). Les écarts apparaissent en rouge.", Ui.Base));
        Top(Ui.Row(Ui.L("Bulletin de"), mois, decal));
        Top(Ui.Row(Ui.L("Heures payées (total)"), hb, Ui.L("HS 25 %"), h25, Ui.L("HS 50 %"), h50, Ui.L("Heures de nuit"), hn));
        Top(Ui.Row(Ui.L("Paniers casse-croûte"), cc, Ui.L("Petits-déjeuners"), pd, Ui.L("Découchers"), dec, Ui.B("Comparer", (_, _) => Comparer())));
        Top(info);
        Fill(g);
    }

    /// <summary>
    /// With dec at 0 the arrows step by 1, otherwise by 0.25; for example, Champ(400) takes values
    /// up to 400 with two decimals.
    /// </summary>
    internal static NumericUpDown Champ(decimal max, int dec = 2) => new() { Maximum = max, DecimalPlaces = dec, Width = 110, Font = Ui.Base,
        Increment = dec == 0 ? 1 : 0.25m };
}
