namespace LecteurCarte;

/// <summary>Page réutilisable de l'application (carte, lecture, archives, rapport).</summary>
public class Screen : Form
{
    /// <summary>
    /// Pages open maximized; content is stacked with Top in call order and Fill takes whatever
    /// space is left.
    /// </summary>
    public Screen(string title)
    {
        Text = title;
        WindowState = FormWindowState.Maximized;
        Font = Ui.Base;
        BackColor = Ui.Canvas;
        ForeColor = Ui.Fg;
        AutoScaleMode = AutoScaleMode.Font;
        Padding = new Padding(0);
        CenterToScreen();
    }

    /// <summary>Ajoute un contrôle en haut (cartes, boutons, messages…), dans l'ordre.</summary>
    public T Top<T>(T c) where T : Control => Ui.Top(this, c);

    /// <summary>Ajoute un contrôle en double, qui remplit la fin de la page.</summary>
    public T Fill<T>(T c) where T : Control => Ui.Fill(this, c);

    /// <summary>Vrai sinon un écran demandant le branchement de la carte est affiché.</summary>
    public bool NeedCard()
    {
        // A null card means nothing has been read or imported yet. Callers return right after a
        // false result, so the page shows only these prompts.
        if (AppState.A.S.Card == null)
        {
            Top(Ui.L("Commencez par insérer votre carte conducteur.", Ui.Head, Ui.Blue));
            // The current page is hidden, not closed, before the reading page opens.
            Top(Ui.B("💳  Lire ma carte", (_, _) => { Hide(); new LectureScreen().Show(); }, 380));
            Top(Ui.B("📂  Importer un fichier de carte (.ddd)", (_, _) => ArchivesScreen.ImportFiles(), 380));
            return false;
        }
        return true;
    }
}
