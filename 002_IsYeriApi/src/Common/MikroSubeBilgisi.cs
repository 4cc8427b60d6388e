namespace IsYeriApi.Common;

/// <summary>
/// Bir Mikro şube kaydının satıcı künyesi için düzleştirilmiş görünümü:
/// adres parçaları, telefon/faks alanları, e-posta ve MERSİS numarası.
/// </summary>
public sealed record MikroSubeBilgisi(
    string? Mahalle,
    string? Cadde,
    string? Sokak,
    string? Semt,
    string? AptNo,
    string? DaireNo,
    string? PostaKodu,
    string? Ilce,
    string? Il,
    string? TelUlkeKodu,
    string? TelBolgeKodu,
    string? TelNo1,
    string? Faks,
    string? Email,
    string? MersisNo);
