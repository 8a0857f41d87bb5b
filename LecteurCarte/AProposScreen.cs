/*
 * Shows the edition, version, data folder and card archive folder, with a button that runs the
 * update check in manual mode, so every outcome is reported.
 */
using TachoCore;

namespace LecteurCarte;

public class AProposScreen : Screen
{
    public AProposScreen() : base("À propos")
    {
        Top(Ui.L($"Lecteur Carte Conducteur — {Edition.Label} (version {Edition.Version})", Ui.Big));
        Top(Ui.L($"Données : {AppState.Root}\nArchives des cartes : {AppState.ArchiveDir}"));
        Top(Ui.Row(Ui.B("Rechercher une mise à jour", (_, _) => MiseAJour.Verifier(true))));
    }
}
