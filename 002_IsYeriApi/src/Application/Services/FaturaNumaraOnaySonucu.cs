using IsYeriApi.Contracts.Fatura;

namespace IsYeriApi.Application.Services;

/// <summary>Fatura numarası onayının sonucu.</summary>
public sealed record FaturaNumaraOnaySonucu(
    bool Onaylandi,
    string Mesaj,
    FaturaGonderimDurumDto? Durum);
