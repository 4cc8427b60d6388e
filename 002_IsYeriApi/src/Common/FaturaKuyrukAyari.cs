namespace IsYeriApi.Common;

/// <summary>Fatura kuyruğunun ayarları.</summary>
public sealed record FaturaKuyrukAyari(
    bool Aktif,
    bool Duraklatildi,
    string? DuraklatmaNedeni,
    int AzamiDeneme,
    int TurTavani);
