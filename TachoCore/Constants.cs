namespace TachoCore;

/// <summary>
/// The numeric values follow the order rest, availability, work, driving.
/// </summary>
public enum Act { Repos = 0, Dispo = 1, Travail = 2, Conduite = 3 }
public enum SplitMode { AuVoyage, Calendaire }
public enum OvertimeMode { Semaine, Quatorzaine, Mois }
public enum Theme { DouxSombre, DouxClair, ClairClassique }

/// Mode de rémunération des heures de service.
public enum TypeContrat { HeuresReelles, ForfaitPlusHeures }
