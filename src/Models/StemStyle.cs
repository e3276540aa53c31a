using System.Windows.Media;

namespace StemCellResearch.Models;

/// <summary>
/// How each stem is presented: its colour and its icon, looked up by the stem's name.
/// </summary>
public static class StemStyle
{
    /// <summary>Colour per stem.</summary>
    private static readonly Dictionary<string, SolidColorBrush> Colors = new()
    {
        ["vocals"] = Brush(0.77, 0.63, 1.0),
        ["bass"] = Brush(0.4, 0.8, 0.97),
        ["drums"] = Brush(1.0, 0.7, 0.4),
        ["guitar"] = Brush(1.0, 0.52, 0.56),
        ["piano"] = Brush(0.98, 0.88, 0.45),
        ["other"] = Brush(0.44, 0.85, 0.67),
    };

    /// <summary>
    /// Components are fractions from 0 to 1.
    /// </summary>
    private static SolidColorBrush Brush(double r, double g, double b)
    {
        // The cast truncates, so 0.63 × 255 = 160.65 becomes 160 and 1.0 becomes 255. Values
        // outside 0–1 do not fit a byte.
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255)));
        // Frozen brushes are read-only and usable from any thread. These static instances are
        // shared by every caller of Color.
        brush.Freeze();
        return brush;
    }

    /// <summary>The stem's own colour, whatever its name. Unknown names fall back to the untagged stem's.</summary>
    public static SolidColorBrush Color(string name) =>
        Colors.TryGetValue(name, out var brush) ? brush : Colors["other"];

    /// <summary>
    /// One instrument per stem, so a tab says what it holds before a word is read. A geometric
    /// abstraction of each instrument: what makes it recognisable is the part that is always there
    /// — the head on a drum kit, the body with its sound-hole on a guitar.
    /// </summary>
    public static string IconPath(string name) => name switch
    {
        "vocals" => "M12,3 A3,3 0 0 1 15,6 V11 A3,3 0 0 1 9,11 V6 A3,3 0 0 1 12,3 Z M6,11 A6,6 0 0 0 18,11 M12,17 V21 M8.5,21 H15.5",
        "guitar" => "M14,10 L20,4 M18,2 L22,6 M14,10 A4,4 0 0 0 9.5,9.5 A3.5,3.5 0 0 0 6.5,12.5 A4,4 0 0 0 3.5,14 A4,4 0 0 0 9.2,19.7 A4,4 0 0 0 10.7,16.7 A3.5,3.5 0 0 0 13.7,13.7 A4,4 0 0 0 14,10 Z M7.5,15.5 L9.5,13.5",
        "piano" => "M3,5 H21 V19 H3 Z M9,13 V19 M15,13 V19 M7,5 V13 M11,5 V13 M13,5 V13 M17,5 V13",
        "bass" => "M4,9 H8 L13,5 V19 L8,15 H4 Z M16,9 A4,4 0 0 1 16,15 M18.5,6.5 A7.5,7.5 0 0 1 18.5,17.5",
        "drums" => "M4,10 A8,3 0 0 1 20,10 A8,3 0 0 1 4,10 Z M4,10 V16 A8,3 0 0 0 20,16 V10 M8,3 L11,9 M16,3 L13,9",
        _ => "M3,12 H5 M7,8 V16 M11,5 V19 M15,8 V16 M19,10 V14",
    };
}
