namespace IsYeriApi.Endpoints;

/// <summary>Listede (<c>GET /efatura/kuyruk</c>) bir satır. Ham hata metni (<c>SonHata</c>) ekrana odak
/// olmaz — <c>BeklemeNedeni</c> varsa o gösterilir. Her satır teşhis için taşınır; normal ekran bunları
/// gizler (<c>docs/efatura-gonderim.md</c> no. 5).</summary>
public sealed record FaturaKuyrukSatirDto(
    string Seri,
    int Sira,
    string Durum,
    int? SiraNo,
    string? Not,
    string? CariUnvan,
    DateTime? FaturaTarihi,
    DateTime? GonderimT,
    string? GibNo,
    bool NumaraOnayGerekli = false
)
{
    /// <summary>
    /// Not carries BeklemeNedeni when present, so a waiting reason hides SonHata. NumaraOnayGerekli
    /// is computed per row from the sending plan, not stored.
    /// </summary>
    public static FaturaKuyrukSatirDto Cevir(Common.FaturaKuyrukSatiri s) => new(
        s.Seri, s.Sira, s.Durum, s.SiraNo,
        s.BeklemeNedeni ?? s.SonHata,   // bekliyorsa neden; hatalıysa insan-okur özet (ham iç çökme değil)
        s.CariUnvan, s.FaturaTarihi, s.GonderimT, s.GibNo,
        Common.FaturaGonderimPlani.NumaraOnayiBekliyor(s));
}

public sealed record FaturaKuyrukOzetDto(
    bool Aktif,
    bool Duraklatildi,
    string? DuraklatmaNedeni,
    int Bekleyen,
    IReadOnlyList<FaturaKuyrukSatirDto> Satirlar);
