namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>İade Fiyatla çağrısı — uygulama isteği.</summary>
public record IadeFiyatlaRequest
{
    public string Seri { get; init; } = "";

    public int Sira { get; init; }

    public string Cari { get; init; } = "";

    public DateTime Tarih { get; init; }

    /// <summary>
    /// Nullable, so an omitted month stays distinct from any sent value; Kilitle works the same
    /// way.
    /// </summary>
    public int? Ay { get; init; }

    public bool SifirFiyat { get; init; }

    public bool? Kilitle { get; init; }
}

/// <summary>İade supur koşul teşhisi — denetim sonucu: neden değişiklik yazılmadı veya yazıldı?</summary>
public record IadeSupurmeSonucDto
{
    public bool Kosuldu { get; init; }

    /// <summary>
    /// Has no default, so it stays null unless set, unlike Seri and Cari, which start empty.
    /// </summary>
    public string AtlanmaNedeni { get; init; }

    public int Belge { get; init; }

    public int YazilanSatir { get; init; }

    public int EslesmeyenSatir { get; init; }

    public int Hata { get; init; }

    public decimal ToplamFark { get; init; }
}
