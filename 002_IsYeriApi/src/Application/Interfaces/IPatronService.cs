/*
 * Declares the asynchronous read contract behind the patron screens. Every method takes a firma
 * string and returns its own Contracts.Patron DTO. Every method except HesapHareketleriAsync also
 * takes a yenile flag that is passed through to the implementation. Each method accepts an
 * optional CancellationToken.
 */
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Application.Interfaces;

public interface IPatronService
{
    Task<PatronPanoDto> PanoAsync(string firma, string paneller, bool yenile, CancellationToken ct = default);
    Task<PatronHesapPaneliDto> HesapPaneliAsync(string anahtar, string firma, bool yenile, CancellationToken ct = default);
    /// <summary>
    /// This is the only member without a yenile flag. The date bounds baslangic and bitis arrive as
    /// raw strings rather than DateTime values, so the implementation must interpret them. tur
    /// defaults to null when the caller omits it.
    /// </summary>
    Task<PatronHesapHareketleriDto> HesapHareketleriAsync(string anahtar, string firma,
        string hesap, string baslangic, string bitis, string tur = null, CancellationToken ct = default);
    Task<PatronCekSenetDto> CekSenetAsync(string firma, bool yenile, CancellationToken ct = default);
    Task<PatronKrediSozlesmeleriDto> KrediSozlesmeleriAsync(string firma, bool yenile, CancellationToken ct = default);
    Task<PatronKrediTaksitTablosuDto> KrediTaksitleriAsync(string kod, string firma, bool yenile, CancellationToken ct = default);
    Task<PatronCariDto> CariAsync(string firma, bool yenile, CancellationToken ct = default);
    Task<PatronVeriDurumuDto> VeriDurumuAsync(string firma, bool yenile, CancellationToken ct = default);
    Task<PatronMasrafDto> MasrafAsync(string firma, string baslangic, string bitis, string kirilim, bool yenile, CancellationToken ct = default);
    /// <summary>
    /// This overload of MasrafAsync adds merkez, grup and tumu filters. Both overloads return
    /// PatronMasrafDto, so callers consume the result the same way whichever one they call.
    /// </summary>
    Task<PatronMasrafDto> MasrafAsync(string firma, string baslangic, string bitis, string kirilim, string merkez, string grup, bool tumu, bool yenile, CancellationToken ct = default);
    Task<PatronMasrafHareketleriDto> MasrafHareketleriAsync(string firma, string baslangic, string bitis, string kirilim, string kod, string merkez, string grup, bool tumu, bool yenile, CancellationToken ct = default);
    Task<PatronProjeDto> ProjeAsync(string firma, string baslangic, string bitis, bool yenile, CancellationToken ct = default);
    Task<PatronStokDto> StokAsync(string firma, string baslangic, string bitis, string kirilim, bool yenile, CancellationToken ct = default);
    Task<PatronNakitAkisDto> NakitAkisAsync(string firma, string kirilim, string proje, string merkez, bool yenile, CancellationToken ct = default);
    /// <summary>
    /// Returns the same PatronNakitAkisDto shape as NakitAkisAsync, but it takes only firma and
    /// merkez, with no kirilim or proje.
    /// </summary>
    Task<PatronNakitAkisDto> VadesiGecmisKalemleriAsync(string firma, string merkez, bool yenile, CancellationToken ct = default);
}
