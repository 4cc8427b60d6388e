namespace Caltavex.Kurucu;

/// <summary>Olay türleri; <see cref="Olay.Kodla"/> bunları bayt olarak yazar, <see cref="Olay.Coz"/> 0–14'ü kabul eder.</summary>
internal enum OlayTuru : byte
{
    Satir,
    Asama,
    Sac,
    Sihirbaz,
    Bitti,
    Adim,
}
