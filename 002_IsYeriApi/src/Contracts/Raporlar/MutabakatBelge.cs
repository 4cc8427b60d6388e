using IsYeriApi.Contracts.Cari;

namespace IsYeriApi.Contracts.Raporlar;

/// <summary>Cari mutabakat mektubunun bir carisi: künye, son hareketler (en yenisi başta) ve bakiye.</summary>
public sealed class MutabakatBelge
{
    public required CariSummaryDto Cari { get; init; }
    public IReadOnlyList<CariHareketDto> SonHareketler { get; init; } = [];
    public decimal Bakiye { get; init; }
}
