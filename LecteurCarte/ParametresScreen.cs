/*
 * Edits the live settings object in a PropertyGrid. Each value change saves the store and then
 * reloads AppState, so the analyzer is rebuilt from the new values.
 */
namespace LecteurCarte;

/// <summary>Tous les paramètres (AppState.Store.Parametres) ; chaque modification est enregistrée puis appliquée.</summary>
public class ParametresScreen : Screen
{
    public ParametresScreen() : base("Paramètres")
    {
        Top(Ui.L("Chaque modification est enregistrée et appliquée aussitôt (taux, nuit, découpage, heures sup, thème, indemnités, découcher, domicile, fuseau, dossier des archives).", Ui.Small, Color.DimGray));
        var grid = Fill(new PropertyGrid { SelectedObject = AppState.Store.Parametres, PropertySort = PropertySort.Alphabetical, ToolbarVisible = false, Font = Ui.Base });
        // Save comes before Reload, so the reload sees what was just written. With the sample
        // card, switching Decoupage to Calendaire takes the services from 25 to 50.
        grid.PropertyValueChanged += (_, _) => { AppState.Save(); AppState.Reload(); };
    }
}
