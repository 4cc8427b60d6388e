
namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Açılan stok kartının özeti; Uyarilar girdide yapılan düzeltmeleri (ör. kodun sadeleşmesi) taşır.
/// </summary>
public sealed record StokAcmaSonucu
{
    public required string StokKod { get; init; }
    public required string StokAdi { get; init; }
    public required string Birim { get; init; }
    public required int KdvOrani { get; init; }
    public required string MuhGrupKodu { get; init; }
    public required string MuhGrupAdi { get; init; }
    public required IReadOnlyList<string> Uyarilar { get; init; }
}

/// <summary>
/// Stok açma isteği girdisi.
/// </summary>
public sealed record StokAcmaGirdisi
{
    /// <summary>
    /// Identifies the request; a second attempt with the same id while the first is running ends in
    /// StokAcmaIstegiIsleniyorException.
    /// </summary>
    public required Guid IstekKimligi { get; init; }
    public required string Kod { get; init; }
    public required string Isim { get; init; }
    public required string BirimAdi { get; init; }

    /// <summary>
    /// Stok vergi pointer'ı.
    /// </summary>
    public required byte VergiPntr { get; init; }

    /// <summary>
    /// KDV oranı.
    /// </summary>
    public required int KdvOrani { get; init; }

    public required StokMuhasebeGrubu Grup { get; init; }
    public required short MikroKullaniciNo { get; init; }
    public required int KullaniciId { get; init; }
    public required string KullaniciAdi { get; init; }
    /// <summary>
    /// Required, so an empty list must be passed when there are no warnings.
    /// </summary>
    public required IReadOnlyList<string> Uyarilar { get; init; }
}

/// <summary>
/// Stok kodu zaten kayıtlı.
/// </summary>
public sealed class StokKoduKullanimdaException : Exception
{
    /// <summary>
    /// Has only a getter and no constructor, so as written it is never set and stays null.
    /// </summary>
    public string Kod { get; }
}

/// <summary>
/// İstek başka bir işlem tarafından işleniyor.
/// </summary>
public sealed class StokAcmaIstegiIsleniyorException : Exception
{
    public StokAcmaIstegiIsleniyorException(Guid istekKimligi)
        : base("Bu kayıt şu anda işleniyor — birkaç saniye sonra tekrar deneyin.")
    {
        // The request id is kept so the caller can retry the same request once the other operation
        // has finished.
        IstekKimligi = istekKimligi;
    }

    public Guid IstekKimligi { get; }
}

/// <summary>
/// Geçersiz stok açma isteği.
/// </summary>
public sealed class GecersizStokAcmaIstegiException : Exception
{
    public GecersizStokAcmaIstegiException(string mesaj) : base(mesaj)
    {
    }
}

/// <summary>
/// Harici yürütülen bir sürecin çıktı sonucu. <paramref name="Cikis"/> işlemin
/// kendi çıkış kodu; <paramref name="ZamanAsimi"/> true ise süreç zaman aşımına uğradı
/// — <c>Basarili</c> bunu da hariç tutar.
/// </summary>
public sealed record SurecSonucu(
    int Cikis,
    string Cikti,
    bool ZamanAsimi = false)
{
    /// <summary>
    /// Success needs both a zero exit code and no timeout, so a process that is cut off counts as
    /// failed whatever code it was given.
    /// </summary>
    public bool Basarili => Cikis == 0 && !ZamanAsimi;
}

/// <summary>
/// Makbuz bağlantı şartı tek satır.
/// </summary>
public sealed record MakbuzBaglantiSarti(
    string? Metin,
    string? YazanAdi,
    DateTime YazmaT,
    string? GuncelleyenAdi,
    DateTime? GuncellemeT);

/// <summary>
/// Makbuz bağlantı şartı yazma parametresi.
/// </summary>
public sealed record MakbuzBaglantiSartiParam(
    int MakbuzOlusturanId,
    DateTime MakbuzOlusturmaT,
    string CariKod,
    string Seri,
    int? Sira,
    string? Metin,
    int KullaniciId,
    string KullaniciAdi);
