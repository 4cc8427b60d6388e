namespace IsYeriApi.Contracts.Prim;

/// <summary>Plasiyer bazında prim özeti; grup üyesinde grup matrahı ve oranı da dolar.</summary>
public record PrimPlasiyerOzetDto
{
    public string PlasiyerKodu { get; init; } = "";
    public decimal SatisToplam { get; init; }
    public decimal SeramikMatrah { get; init; }
    public decimal YeniSistemMatrah { get; init; }
    public decimal NormalMatrah { get; init; }
    public decimal NetMatrah { get; init; }
    public decimal IadeToplam { get; init; }
    public decimal FiyatFarkiToplam { get; init; }
    public decimal TahsilatToplam { get; init; }
    public int TahsilatAdet { get; init; }
    public decimal TahsilatPrimi { get; init; }
    public decimal UrunPrimi { get; init; }
    public decimal NormalPrim { get; init; }
    public decimal SeramikPrim { get; init; }
    public decimal ToplamPrim { get; init; }
    public int SatirSayisi { get; init; }
    public string? GrupAdi { get; init; }
    /// <summary>
    /// Null for salespeople outside a group, so null means there is no group rather than a zero
    /// base or rate.
    /// </summary>
    public decimal? GrupMatrah { get; init; }
    public decimal? PrimOrani { get; init; }
}

/// <summary>Prim detayındaki tek stok satırı.</summary>
public record PrimKalemDto
{
    public string StokKodu { get; init; } = "";
    public string StokIsim { get; init; } = "";
    public decimal Matrah { get; init; }
    public decimal Miktar { get; init; }
    public decimal PrimOrani { get; init; }
    public decimal Prim { get; init; }
    public bool Seramik { get; init; }
    public bool FiyatFarki { get; init; }
    public bool YeniSistem { get; init; }
}

/// <summary>Tahsilat türü bazında prim satırı.</summary>
public record PrimTahsilatDto
{
    public string Tur { get; init; } = "";
    public int Adet { get; init; }
    public decimal Tutar { get; init; }
    public decimal Prim { get; init; }
}

/// <summary>Tek plasiyerin prim detayı: özet, stok kalemleri ve tahsilatlar.</summary>
public record PrimDetayDto
{
    /// <summary>
    /// Defaults to an empty summary and empty lists, so a detail with no data still serializes
    /// without nulls.
    /// </summary>
    public PrimPlasiyerOzetDto Ozet { get; init; } = new();
    public IReadOnlyList<PrimKalemDto> Kalemler { get; init; } = [];
    public IReadOnlyList<PrimTahsilatDto> Tahsilatlar { get; init; } = [];
}
