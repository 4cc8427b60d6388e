namespace Caltavex.Kurucu;

/// <summary>
/// Kurulu sürüm ile paketteki sürüm.
/// </summary>
internal sealed record MevcutKurulum(string Kurulu, string Paket)
{
    /// <summary>
    /// Both values are derived on every access, not cached.
    /// </summary>
    public SurumKiyasi Kiyas => Program.SurumKarsilastir(Kurulu, Paket);
    public string KuruluGosterim => Program.UcluSurum(Kurulu)?.ToString() ?? "";
}
