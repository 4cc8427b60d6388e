namespace IsYeriApi.Contracts.Raporlar;

/// <summary>Vade ortalama raporunda plasiyerin tek carisi; tutarlar TL, tam sayıya yuvarlı.</summary>
public record VadeOrtalamaCariDto
{
    public string Kod { get; init; } = "";
    public string Unvan { get; init; } = "";
    public string GrupKodu { get; init; } = "";
    public long NetBakiye { get; init; }
    /// <summary>yyyy-MM-dd; açık borç yoksa boş.</summary>
    public string OrtalamaVade { get; init; } = "";
    public int GunFark { get; init; }
    public long VadesiGecmis { get; init; }
    public long VadesiGelecek { get; init; }
}

/// <summary>Vade takvimi satırı: "GECMIS" ya da yyyy-MM dönemi.</summary>
public record VadeTakvimSatiriDto
{
    public string Donem { get; init; } = "";
    public long Tutar { get; init; }
}

/// <summary>Tek carinin açık dönem hareketleri ve ortalama vadesi.</summary>
public record CariVadeDetayDto
{
    public string Kod { get; init; } = "";
    public string Unvan { get; init; } = "";
    public long NetBakiye { get; init; }
    public string OrtalamaVade { get; init; } = "";
    public IReadOnlyList<VadeDetaySatiriDto> Satirlar { get; init; } = [];
}

/// <summary>Cari vade detayında tek hareket; tarihler yyyy-MM-dd.</summary>
public record VadeDetaySatiriDto
{
    public string Tarih { get; init; } = "";
    public string Tur { get; init; } = "";
    public long Tutar { get; init; }
    public string VadeTarihi { get; init; } = "";
}

/// <summary>Mutabakat listesinde bakiyeli cari.</summary>
public record MutabakatCariDto
{
    public string Kod { get; init; } = "";
    public string Unvan { get; init; } = "";
    public long Bakiye { get; init; }
}
