namespace Caltavex.Kurucu;

/// <summary>Kurulu sürümün paketteki sürüme göre durumu.</summary>
internal enum SurumKiyasi
{
    Bilinmiyor,
    Eski,
    Ayni,
    Yeni,
}
