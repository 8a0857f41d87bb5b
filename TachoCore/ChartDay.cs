namespace TachoCore;

/// <summary>Résumé d'une journée pour le chronogramme.</summary>
public class ChartDay
{
    public DateTime Day, From, To;                 // bornes de la fenêtre
    public List<Segment> Segs = new();
    public string Summary = "";
    /// <summary>
    /// Null when the day is not a holiday.
    /// </summary>
    public string Holiday;                         // libellé du férié, ou null
}
