namespace IsYeriApi.Application.Interfaces;

/// <summary>Kuveytturk Sanal POS provizyon isleminin sonucu.</summary>
public record KuveytTurkProvizyonSonuc(
    bool BasariliMi,
    bool Belirsiz,
    string? ResponseCode,
    string? Mesaj,
    string? BankaOrderId,
    string? ProvisionNumber,
    string? Rrn,
    string? Stan,
    string? MaskeliKart,
    decimal? OnayliTutar);
