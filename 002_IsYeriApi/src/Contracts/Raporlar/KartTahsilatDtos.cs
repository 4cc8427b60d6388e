namespace IsYeriApi.Contracts.Raporlar;

/// <summary>
/// Bir bankanın dönemdeki kart tahsilat toplamları; oranı bulunamayan satır varsa OranEksik.
/// </summary>
public record KartTahsilatBankaDto
{
    /// <summary>
    /// Bank code of the group; it can still be shown when Tanimli is false.
    /// </summary>
    public string BankaKod { get; init; } = "";
    public string BankaAd { get; init; } = "";
    /// <summary>
    /// OranEksik and Tanimli are separate flags, so a defined bank can still have lines with no
    /// rate found.
    /// </summary>
    public bool Tanimli { get; init; }
    public bool OranEksik { get; init; }
    public int IslemSayisi { get; init; }
    public decimal Brut { get; init; }
    public decimal Komisyon { get; init; }
    /// <summary>
    /// Net is Brut minus Komisyon. For example, Brut 1000 at a 2.5% rate gives Komisyon 25 and Net
    /// 975.
    /// </summary>
    public decimal Net { get; init; }
}

/// <summary>Tek günün kart tahsilatları; yatış ertesi gündür.</summary>
public record KartTahsilatGunDto
{
    public string IslemTarihi { get; init; } = "";
    /// <summary>
    /// Derived from IslemTarihi as the following day, not read separately. An operation on the 14th
    /// shows a deposit on the 15th.
    /// </summary>
    public string YatisTarihi { get; init; } = "";
    public IReadOnlyList<KartTahsilatBankaDto> Bankalar { get; init; } = Array.Empty<KartTahsilatBankaDto>();
    public decimal BrutToplam { get; init; }
    public decimal KomisyonToplam { get; init; }
    public decimal NetToplam { get; init; }
}

/// <summary>Ay ya da yıl dönemi için banka bazlı toplamlar.</summary>
public record KartTahsilatOzetDto
{
    /// <summary>
    /// "ay" or "yıl", matching the period named in DonemBaslik.
    /// </summary>
    public string Tip { get; init; } = "";
    public string DonemBaslik { get; init; } = "";
    public string Baslangic { get; init; } = "";
    public string Bitis { get; init; } = "";
    public IReadOnlyList<KartTahsilatBankaDto> Bankalar { get; init; } = Array.Empty<KartTahsilatBankaDto>();
    public decimal BrutToplam { get; init; }
    public decimal KomisyonToplam { get; init; }
    public decimal NetToplam { get; init; }
}

/// <summary>Kart makbuzu (seri+sıra) ve kalemleri.</summary>
public record KartMakbuzDto
{
    public string Seri { get; init; } = "";
    public int Sira { get; init; }
    public string Tarih { get; init; } = "";
    public string CariKod { get; init; } = "";
    public string CariUnvan { get; init; } = "";
    public string? SrmrkKodu { get; init; }
    public string? SrmrkIsim { get; init; }
    public IReadOnlyList<KartMakbuzSatirDto> Satirlar { get; init; } = Array.Empty<KartMakbuzSatirDto>();
    public decimal Brut { get; init; }
    public decimal Komisyon { get; init; }
    public decimal Net { get; init; }
}

/// <summary>
/// One bank line of a card receipt: installment count, applied commission rate and the
/// gross/commission/net split for that line.
/// </summary>
public record KartMakbuzSatirDto
{
    public string BankaKod { get; init; } = "";
    public string BankaAd { get; init; } = "";
    public bool Tanimli { get; init; }
    public bool OranEksik { get; init; }
    /// <summary>
    /// Looks up the rate at KomisyonOraniDto.Oranlar[Taksit - 1]. For example, 3 installments read
    /// Oranlar[2].
    /// </summary>
    public int Taksit { get; init; }
    /// <summary>
    /// Only meaningful when OranEksik is false; otherwise no rate was found for this bank and
    /// installment.
    /// </summary>
    public decimal Oran { get; init; }
    public decimal Brut { get; init; }
    public decimal Komisyon { get; init; }
    public decimal Net { get; init; }
    public string? Aciklama { get; init; }
}

/// <summary>
/// Bir bankanın taksit başına komisyon oranları; Oranlar[i] = i+1 taksit (en çok 9).
/// </summary>
public record KomisyonOraniDto
{
    public string? BankaKod { get; init; }
    public string? BankaAd { get; init; }
    /// <summary>
    /// Nullable entries: null means no rate is set for that installment count, which is not the
    /// same as a 0% rate.
    /// </summary>
    public List<decimal?> Oranlar { get; init; } = new();
    /// <summary>
    /// Display order of the bank in the rate table.
    /// </summary>
    public int Sira { get; init; }
}

/// <summary>Oran tanımlanabilecek banka (BANKALAR kaydı).</summary>
public record KomisyonBankaAdayiDto
{
    public string BankaKod { get; init; } = "";
    public string BankaAd { get; init; } = "";
}

/// <summary>Bir günde geçilen kartlar ve toplamları.</summary>
public record GecilenKartlarYanitDto
{
    public string Gun { get; init; } = "";
    public int ToplamAdet { get; init; }
    public decimal ToplamTutar { get; init; }
    public IReadOnlyList<GecilenKartDto> Kartlar { get; init; } = Array.Empty<GecilenKartDto>();
}

/// <summary>
/// Geçilen kart satırı; uygulamadan (seri TS) kesilen makbuzda kaynak POS işleminin OrderId'si dolu.
/// </summary>
public record GecilenKartDto
{
    /// <summary>
    /// Nullable because not every card line carries a record guid.
    /// </summary>
    public string? Guid { get; init; }
    public string Seri { get; init; } = "";
    public int Sira { get; init; }
    public string Tarih { get; init; } = "";
    public string? Zaman { get; init; }
    public string CariKod { get; init; } = "";
    public string CariUnvan { get; init; } = "";
    public string? SrmrkKodu { get; init; }
    public string? SrmrkIsim { get; init; }
    public string Plasiyer { get; init; } = "";
    public string BankaKod { get; init; } = "";
    public string BankaAd { get; init; } = "";
    public int Taksit { get; init; }
    public decimal Tutar { get; init; }
    public string? Aciklama { get; init; }
    public bool AppMakbuzu { get; init; }
    /// <summary>
    /// Only filled when AppMakbuzu is true; links the receipt back to the POS operation that
    /// produced it.
    /// </summary>
    public string? OrderId { get; init; }
}
