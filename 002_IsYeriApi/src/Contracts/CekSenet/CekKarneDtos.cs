/*
 * Immutable init-only records: CekKarneListesiDto holds CekKarneDto items, and each of those holds
 * CekKarneYaprakDto rows in Yapraklar. The two outer records declare their own protected copy
 * constructors, which `with` expressions call, so a copy shares its nested list instances with the
 * original.
 */
namespace IsYeriApi.Contracts.CekSenet;

public record CekKarneDto
{
    public CekKarneDto() { }

    /// <summary>
    /// Replaces the compiler-generated copy constructor, so `with` relies on it; a property added
    /// to the record but not assigned here keeps its default value in copies.
    /// </summary>
    protected CekKarneDto(CekKarneDto original)
    {
        Id = original.Id;
        Firma = original.Firma;
        Banka = original.Banka;
        Onek = original.Onek;
        IlkNo = original.IlkNo;
        SonNo = original.SonNo;
        Adet = original.Adet;
        MikroIzle = original.MikroIzle;
        BorcluOneki = original.BorcluOneki;
        Aciklama = original.Aciklama;
        Kesilen = original.Kesilen;
        Acik = original.Acik;
        Odendi = original.Odendi;
        Iade = original.Iade;
        Iptal = original.Iptal;
        MikrodaYok = original.MikrodaYok;
        Eksik = original.Eksik;
        Bos = original.Bos;
        // Only the list reference is copied, so the original and the copy point to the same
        // Yapraklar instance.
        Yapraklar = original.Yapraklar;
    }

    public int Id { get; init; }

    public string Firma { get; init; } = "";

    public string Banka { get; init; } = "";

    public string Onek { get; init; } = "";

    public long IlkNo { get; init; }

    public long SonNo { get; init; }

    public int Adet { get; init; }

    public bool MikroIzle { get; init; }

    /// <summary>
    /// Has no initializer, so unlike Firma, Banka and Onek it is null when not set.
    /// </summary>
    public string BorcluOneki { get; init; }

    public string Aciklama { get; init; }

    public int Kesilen { get; init; }

    public int Acik { get; init; }

    public int Odendi { get; init; }

    public int Iade { get; init; }

    public int Iptal { get; init; }

    /// <summary>Kesilen ama Mikro karne kaydı yok.</summary>
    public int MikrodaYok { get; init; }

    public int Eksik { get; init; }

    public int Bos { get; init; }

    /// <summary>
    /// The empty default lets callers enumerate the list without a null check.
    /// </summary>
    public IReadOnlyList<CekKarneYaprakDto> Yapraklar { get; init; } = [];
}

public record CekKarneYaprakDto
{
    public int Sira { get; init; }

    public string No { get; init; } = "";

    public string Durum { get; init; } = "";

    /// <summary>
    /// This and the other strings below without initializers default to null.
    /// </summary>
    public string Vade { get; init; }

    /// <summary>
    /// Nullable, so a missing value stays distinct from zero.
    /// </summary>
    public decimal? Tutar { get; init; }

    public string Cari { get; init; }

    public int? Sonpoz { get; init; }

    public int? KaynakTip { get; init; }

    public string MikroCekNo { get; init; }

    public string Banka { get; init; }

    public string Not { get; init; }

    public string KaynakGuid { get; init; }
}

public record CekKarneListesiDto
{
    public CekKarneListesiDto() { }

    /// <summary>
    /// Same rule as the other copy constructor: each new property needs an assignment here.
    /// </summary>
    protected CekKarneListesiDto(CekKarneListesiDto original)
    {
        Bugun = original.Bugun;
        // Copies only the reference, so the copy shares the same Karneler list.
        Karneler = original.Karneler;
    }

    public string Bugun { get; init; } = "";

    public IReadOnlyList<CekKarneDto> Karneler { get; init; } = [];
}
