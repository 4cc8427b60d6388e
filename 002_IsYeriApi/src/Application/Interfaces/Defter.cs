namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Satış faturasına bağlanacak alış kaydı (Seri/Sıra/Tarih/Tutar/Vkn/Cari).
/// </summary>
public sealed record DefterDalrezaFaturasi(
    string Vkn,
    string CariKod,
    string Seri,
    int Sira,
    DateTime Tarih,
    decimal Tutar,
    string? BelgeNo);

/// <summary>Bekleyen listedeki bir iade kaydı.</summary>
public sealed record BekleyenIadeKaydi(
    string CariKod,
    string Seri,
    int Sira,
    DateTime? Tarih,
    decimal Net);

/// <summary>
/// VKN→cari eşleştirme için minimal cari kaydı.
/// </summary>
public sealed record GelenBelgeCariKaydi(
    string Vkn,
    string CariKod,
    string Unvan,
    string TemsilciKodu);

/// <summary>
/// Gelen belge listesi uç noktasının servis düzeyi dönüşü.
/// </summary>
public sealed record GelenBelgeListeSonucu
{
    /// <summary>
    /// Private init means instances come only from the three factories below.
    /// </summary>
    public IsYeriApi.Contracts.GelenBelge.GelenBelgeListeYaniti? Yanit { get; private init; }

    public string? HataMesaji { get; private init; }

    public MikroBelgeDurum Durum { get; private init; }

    /// <summary>
    /// Both conditions are needed, so a Tamam state with a null Yanit still counts as a failure.
    /// </summary>
    public bool Basarili => Durum == MikroBelgeDurum.Tamam && Yanit is not null;

    public static GelenBelgeListeSonucu Tamam(IsYeriApi.Contracts.GelenBelge.GelenBelgeListeYaniti yanit) =>
        new()
        {
            Yanit = yanit,
            Durum = MikroBelgeDurum.Tamam,
        };

    /// <summary>
    /// Yanit stays null here, so Basarili is always false for this result.
    /// </summary>
    public static GelenBelgeListeSonucu Yapilandirilmamis(string mesaj) =>
        new()
        {
            Durum = MikroBelgeDurum.Yapilandirilmamis,
            HataMesaji = mesaj,
        };

    /// <summary>
    /// Only the message is set, so callers read HataMesaji and never Yanit.
    /// </summary>
    public static GelenBelgeListeSonucu Hata(string mesaj) =>
        new()
        {
            Durum = MikroBelgeDurum.Hata,
            HataMesaji = mesaj,
        };
}
