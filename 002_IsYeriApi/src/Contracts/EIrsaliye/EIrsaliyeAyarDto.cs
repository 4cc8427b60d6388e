namespace IsYeriApi.Contracts.EIrsaliye;

// e-İrsaliye otomatik gönderim ayarları ve son koşunun sonucu.
public sealed record EIrsaliyeAyarDto(
    bool Aktif,
    string BarajSeri,
    int? BarajSira,
    int OlgunlasmaSaat,
    int PartiTavani,
    int AzamiDeneme,
    bool Duraklatildi,
    string? DuraklatmaNedeni,
    DateTime? SonKosuUtc,
    string? SonKosuSonuc);
