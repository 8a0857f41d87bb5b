/*
 * Maps each Theme to a set of CSS hex colours for backgrounds, text, table lines, selection,
 * highlight cells and status messages. Of builds a fresh instance on every call, so a caller can
 * change its copy without affecting other callers. Fields start as empty strings until Of assigns
 * them.
 */
namespace TachoCore;

/// <summary>Palette de couleurs d'un thème.</summary>
public class Palette
{
    /// <summary>
    /// DouxClair and ClairClassique have their own sets, and every other Theme value, including one
    /// added later without a case here, gets the dark colours and raises no error.
    /// </summary>
    public static Palette Of(Theme t) => t switch
    {
        Theme.DouxClair => new Palette
        {
            Bg = "#f4ecd8", Surface = "#faf4e6", Side = "#5a4a3a", Fg = "#3a3229", Dim = "#6f6353", Title = "#5a4a3a",
            Header = "#d9ccaf", Line = "#bdb096", Accent = "#8a6d45", Select = "#e3d3ae",
            Yellow = "#f2e2a2", Red = "#efcdc2", Blue = "#cddbe8", Grey = "#e1d9c6",
            Good = "#2f6b3b", Bad = "#9a3b2b", Night = "#e7dfca", Warn = "#8a5a00",
        },
        Theme.ClairClassique => new Palette
        {
            Bg = "#ffffff", Surface = "#ffffff", Side = "#18345c", Fg = "#000000", Dim = "#696969", Title = "#18345c",
            Header = "#bbbbbb", Line = "#c8c8c8", Accent = "#2176d2", Select = "#c8dcf5",
            Yellow = "#fff3b0", Red = "#ffd6d6", Blue = "#d6e9ff", Grey = "#e8e8e8",
            Good = "#006400", Bad = "#8b0000", Night = "#ebebfa", Warn = "#b26a00",
        },
        _ => new Palette
        {
            Bg = "#2b3038", Surface = "#323843", Side = "#1f232a", Fg = "#e6e6e6", Dim = "#a9b0ba", Title = "#a9c8e8",
            Header = "#4a525e", Line = "#555d69", Accent = "#4a77a6", Select = "#46586e",
            Yellow = "#6a6136", Red = "#6c4545", Blue = "#3c5674", Grey = "#444b55",
            Good = "#93d3a2", Bad = "#f0a6a6", Night = "#373d55", Warn = "#e8c27a",
        },
    };

    // couleurs CSS (#rrggbb)
    public string Bg = "", Surface = "", Side = "", Fg = "", Dim = "", Title = "", Header = "", Line = "", Accent = "",
        Select = "",
        Yellow = "", Red = "", Blue = "", Grey = "", Good = "", Bad = "", Night = "", Warn = "";
}
