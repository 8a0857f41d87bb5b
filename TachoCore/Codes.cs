/*
 * Maps numeric nation, event and condition codes and activity values to French display labels. Any
 * code not listed gets a formatted fallback.
 */
namespace TachoCore;

public static class Codes
{
    /// <summary>
    /// Indexed directly by nation code, so an entry's position is its code; code 0 maps to the
    /// empty first entry.
    /// </summary>
    public static readonly string[] Nations = {"", "A","AL","AND","ARM","AZ","B","BG","BIH","BY","CH","CY","CZ","D","DK","E","EST","F","FIN","FL","FR","UK","GE","GR","H","HR","I","IRL","IS","KZ","L","LT","LV","M","MC","MD","MK","N","NL","P","PL","RO","RSM","RUS","S","SK","SLO","TM","TR","UA","V","YU","MNE","SRB","UZ","TJ","KG"};
    /// <summary>
    /// Codes outside the array get one of the three special labels or "#" plus the number. So 200
    /// gives "#200", and negative values fall through to the same form.
    /// </summary>
    public static string Nation(int c) => c >= 0 && c < Nations.Length ? Nations[c] : c == 0xFF ? "WLD" : c == 0xFE ? "EUR" : c == 0xFD ? "EC" : $"#{c}";

    /// <summary>
    /// Unlisted codes show as two-digit hex, so 0x0F gives "Événement 0x0F".
    /// </summary>
    public static string EventLabel(int t) => t switch {
        0x01 => "Insertion carte non valide", 0x02 => "Conflit de carte", 0x03 => "Chevauchement de temps",
        0x04 => "Conduite sans carte appropriée", 0x05 => "Insertion de carte en cours de conduite", 0x06 => "Dernière session carte mal clôturée",
        0x07 => "Excès de vitesse", 0x08 => "Interruption d'alimentation", 0x09 => "Erreur données de mouvement",
        0x0A => "Conflit mouvement véhicule", 0x0B => "Conflit de temps (GNSS)", 0x0C => "Erreur communication télédétection",
        0x0D => "Absence de position GNSS", 0x0E => "Erreur communication GNSS externe", 0x10 => "Tentative d'atteinte à la sécurité",
        0x11 => "Échec d'authentification capteur", 0x12 => "Échec d'authentification carte", 0x13 => "Modification non autorisée du capteur",
        0x14 => "Erreur d'intégrité des données de carte", 0x15 => "Erreur d'intégrité données mémorisées", 0x18 => "Atteinte à la sécurité (capteur)",
        0x19 => "Atteinte à la sécurité (boîtier)", 0x30 => "Défaillance carte", 0x31 => "Défaillance appareil", 0x32 => "Défaillance imprimante",
        0x33 => "Défaillance affichage", 0x34 => "Défaillance téléchargement", 0x35 => "Défaillance capteur", 0x36 => "Défaillance GNSS interne",
        0x37 => "Défaillance GNSS externe", 0x38 => "Défaillance télédétection", 0x39 => "Défaillance ITS", _ => $"Événement 0x{t:X2}"};

    /// <summary>
    /// Only 1 to 5 are named; any other value gives "Condition" followed by the number.
    /// </summary>
    public static string ConditionLabel(int t) => t switch {
        1 => "Hors champ — début", 2 => "Hors champ — fin", 3 => "Ferry / train — passage", 4 => "Ferry / train — début",
        5 => "Ferry / train — fin", _ => $"Condition {t}"};

    /// <summary>
    /// Any value other than the three work activities reads "Repos", including values outside the
    /// named members.
    /// </summary>
    public static string ActName(Act a) => a switch { Act.Conduite => "Conduite", Act.Travail => "Travail", Act.Dispo => "Disponibilité", _ => "Repos" };
}
