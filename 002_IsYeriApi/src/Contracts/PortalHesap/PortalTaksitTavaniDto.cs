namespace IsYeriApi.Contracts.PortalHesap;

/// <summary>
/// Bir Portal hesabının taksit tavanı görünümü: genel satır (banka kodu boş), banka satırları ve
/// operatörün seçebileceği bankalar. Varsayılan 4, üst sınır 9 taksittir.
/// </summary>
public sealed record PortalTaksitTavaniDto(
    int KullaniciId,
    int VarsayilanTavan,
    int EnFazlaTavan,
    int BitisSonrasiTavan,
    PortalTaksitSatiriDto? Genel,
    IReadOnlyList<PortalTaksitSatiriDto> Bankalar,
    IReadOnlyList<PortalTaksitSecilebilirBankaDto> SecilebilirBankalar);

/// <summary>
/// Bir tavan satırı; süreli satır bitince <see cref="BitisSonrasiTavan"/> geçerli olur.
/// </summary>
public sealed record PortalTaksitSatiriDto(
    string? BankaKodu,
    string? BankaAdi,
    int MaxTaksit,
    bool Suresiz,
    DateTime? GecerliBitisUtc,
    bool SuresiDoldu,
    int BitisSonrasiTavan,
    bool AcquirerPasif);

/// <summary>
/// Tavan yazılabilecek banka; AcquirerTavani POS'un kendi taksit sınırıdır (en çok 9).
/// </summary>
public sealed record PortalTaksitSecilebilirBankaDto(
    string BankaKodu,
    string BankaAdi,
    int AcquirerTavani,
    bool Aktif,
    string LogoYolu);
