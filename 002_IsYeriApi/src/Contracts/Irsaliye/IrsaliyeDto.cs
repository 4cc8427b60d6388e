namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>İrsaliye liste özet satırı.</summary>
public record IrsaliyeDto
{
    /// <summary>Kayıt kimliği.</summary>
    public long Id { get; init; }

    /// <summary>Belge serisi.</summary>
    public string? Seri { get; init; }

    /// <summary>Belge sıra no.</summary>
    public int Sira { get; init; }

    /// <summary>Belge tarihi.</summary>
    public DateTime? Tarih { get; init; }

    /// <summary>Cari kodu.</summary>
    public string? CariKodu { get; init; }

    /// <summary>Cari unvanı.</summary>
    public string? CariUnvan { get; init; }

    /// <summary>Masraf merkezi kodu.</summary>
    public string? SrmrkKodu { get; init; }

    /// <summary>Masraf merkezi adı.</summary>
    public string? SrmrkIsim { get; init; }

    /// <summary>Plasiyer adı.</summary>
    public string? Plasiyer { get; init; }

    /// <summary>Depo numarası.</summary>
    public int DepoNo { get; init; }

    /// <summary>Belge açıklaması.</summary>
    public string? Aciklama { get; init; }

    /// <summary>Satır sayısı.</summary>
    public int SatirSayisi { get; init; }

    /// <summary>Belge toplamı.</summary>
    public decimal ToplamTutar { get; init; }

    /// <summary>Belge durumu.</summary>
    public string? Durum { get; init; }

    /// <summary>Fatura kesilmiş mi.</summary>
    public bool Faturalandi { get; init; }

    /// <summary>Belge kilitli mi.</summary>
    public bool Kilitli { get; init; }

    /// <summary>Oluşturan kullanıcı adı.</summary>
    public string? OlusturanAdi { get; init; }

    /// <summary>Oluşturma zamanı.</summary>
    public DateTime? OlusturmaT { get; init; }
}
