using System.Globalization;

namespace Caltavex.Kurucu;

/// <summary>
/// A and B are general-purpose payloads whose meaning depends on Tur, e.g. text and colour for
/// Satir.
/// </summary>
internal readonly record struct Olay(OlayTuru Tur, string A = "", string B = "")
{
    /// <summary>
    /// The colour is stored by enum name, and an empty B means the default colour.
    /// </summary>
    public static Olay Satir(string metin, ConsoleColor? renk = null) => new(OlayTuru.Satir, metin, renk?.ToString() ?? "");
    public static Olay Asama(string kod) => new(OlayTuru.Asama, kod);

    public static Olay Bitti(int kod) => new(OlayTuru.Bitti, kod.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Olayı "tür|B|A" biçiminde tek satıra yazar; A'daki satır sonları boşluğa çevrilir.
    /// </summary>
    public string Kodla() => $"{(byte)Tur}|{B}|{A.Replace('\r', ' ').Replace('\n', ' ')}";

    /// <summary>
    /// <see cref="Kodla"/> çıktısını geri çözer; geçersiz satırda false döner.
    /// </summary>
    public static bool Coz(string satir, out Olay olay)
    {
        olay = default;
        // A limit of 3 keeps any '|' in A inside the last field; B must not contain '|', because
        // that would move where A starts.
        string[] p = satir.Split('|', 3);
        // Accepted type values run from 0 to 14, so OlayTuru must not grow beyond that without
        // changing this check; NumberStyles.None rejects signs and spaces.
        if (p.Length != 3 || !int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out int tur)
            || tur < 0 || tur > 14 || p[1].Contains('|')) return false;
        // The field order on the wire is type|B|A, so the constructor arguments are swapped back
        // here.
        olay = new Olay((OlayTuru)tur, p[2], p[1]);
        return true;
    }
}
