namespace TachoCore;

/// <summary>
/// Édition de l'application.
/// </summary>
public static class Edition
{
    /// <summary>
    /// Constant flag for this edition of the application.
    /// </summary>
    public const bool Partage = true;
    public const string Label = "Partage 1.1";
    public const string Version = "1.1.0";
}
