namespace IsYeriApi.Contracts.Raporlar;

/// <summary>Muadil grubu ve kalemleri (kalemsiz grupta liste boştur).</summary>
public record MuadilGrupDto
{
    public int GrupId { get; init; }
    public string GrupAd { get; init; } = "";
    public string? Birim { get; init; }
    public bool Aktif { get; init; }
    public string? NotAciklama { get; init; }
    public IReadOnlyList<MuadilKalemDto> Kalemler { get; init; } = [];
}
