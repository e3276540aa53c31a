namespace StemCellResearch.Models;

/// <summary>Which model separates the song — and therefore which stems you get.</summary>
public sealed record StemLayout(string Id, string Title, string Detail, string[] Names)
{
    /// <summary>
    /// Arrays are mutable, and Best4 and Fast4 share this one, so changing an entry changes the
    /// stem names of both layouts.
    /// </summary>
    public static readonly string[] FourNames = ["vocals", "bass", "drums", "other"];
    public static readonly string[] SixNames = ["vocals", "guitar", "piano", "bass", "drums", "other"];

    /// <summary>Four stems, cleanest result, slowest.</summary>
    public static readonly StemLayout Best4 = new("best4", "4 Stems · Best", "Vocals, bass, drums, other. Cleanest result, slowest.", FourNames);

    /// <summary>Four stems — faster, slightly less clean.</summary>
    public static readonly StemLayout Fast4 = new("fast4", "4 Stems · Fast", "Vocals, bass, drums, other. About 4× faster, slightly less clean.", FourNames);

    /// <summary>Adds guitar and piano; the piano separation is less reliable.</summary>
    public static readonly StemLayout Six = new("six", "6 Stems", "Adds guitar and piano tracks. Piano separation is less reliable.", SixNames);

    /// <summary>MVSep's BS-RoFormer SW model in the cloud: the cleanest guitar and piano. Needs an MVSep API key, and the song leaves the machine.</summary>
    public static readonly StemLayout Cloud6 = new("cloud6", "6 Stems · Cloud", "MVSep BS-RoFormer SW in the cloud: cleanest guitar and piano, fast. Uploads the song; needs an MVSep API key.", SixNames);

    /// <summary>
    /// FromId searches only this list, so a layout left out of it can never be restored from its
    /// id.
    /// </summary>
    public static readonly StemLayout[] All = [Best4, Fast4, Six, Cloud6];

    /// <summary>
    /// Compares ids rather than references, so any layout carrying the cloud id counts as cloud.
    /// </summary>
    public bool IsCloud => Id == Cloud6.Id;

    /// <summary>
    /// An unknown or empty id falls back to Best4 instead of failing, so a stale saved id still
    /// yields a usable layout.
    /// </summary>
    public static StemLayout FromId(string id) => All.FirstOrDefault(l => l.Id == id) ?? Best4;
}
