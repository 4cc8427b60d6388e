using IsYeriApi.Common;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Patron paneli veri erisimi. Repository ham veri doner, anlam kararlari servis katmaninda.
/// </summary>
public interface IPatronRepository
{
    /// <summary>Hesap paneli.</summary>
    Task<PatronHesapPaneliHam> HesapPaneliAsync(PatronHesapKodlari.Panel panel, DateTime akisBaslangic,
        DateTime bugun, CancellationToken ct = default);

    /// <summary>Hesap hareketleri muavin sorgusu.</summary>
    Task<PatronMuavinHam> HesapHareketleriAsync(string hesapKod, DateTime baslangic, DateTime bitisDahil,
        int sinir, CancellationToken ct = default);

    /// <summary>
    /// Open cheques and notes as of the given day.
    /// </summary>
    Task<IReadOnlyList<PatronCekSenetHam>> CekSenetAcikAsync(DateTime bugun, CancellationToken ct = default);

    /// <summary>
    /// Credit position as of the given day.
    /// </summary>
    Task<PatronKrediHam> KrediAsync(DateTime bugun, CancellationToken ct = default);

    /// <summary>
    /// enBuyukSayisi is how many of the largest accounts to return; ortaklar is optional.
    /// </summary>
    Task<PatronCariHam> CariAsync(string firmaKod, int enBuyukSayisi, PatronHesapKodlari.Panel grupIci,
        PatronHesapKodlari.Panel? ortaklar = null, CancellationToken ct = default);

    /// <summary>Veri sayimlari.</summary>
    Task<PatronVeriSayimlari> VeriSayimlariAsync(DateTime bugun, DateTime baslangic12Ay, CancellationToken ct = default);

    /// <summary>Ticari cari ham verisi.</summary>
    Task<PatronTicariHam> TicariHamAsync(IReadOnlyList<string> krediCariOnekleri, DateTime bugun,
        CancellationToken ct = default);

    /// <summary>Doviz kuru.</summary>
    Task<PatronDovizKuru> DovizKuruAsync(CancellationToken ct = default);

    /// <summary>Ticari hareketler muavin sorgusu.</summary>
    Task<PatronTicariMuavinHam> TicariHareketlerAsync(int cins, string kod, IReadOnlyList<int> gruplar,
        bool dovizli, DateTime baslangic, DateTime bitisDahil, DateTime bugun, int sinir,
        CancellationToken ct = default);

    /// <summary>Masraf sekmesi ham verisi.</summary>
    Task<IReadOnlyList<PatronMasrafHam>> MasrafAsync(string firmaKod, DateTime baslangic, DateTime bitisDahil,
        CancellationToken ct = default);

    /// <summary>Proje gelir/gider ham verisi; gelir/gider onekleri verilirse kalemler bunlara gore ayrilir.</summary>
    Task<PatronProjeHam> ProjeAsync(string firmaKod, DateTime baslangic, DateTime bitisDahil,
        IReadOnlyList<string> gelirOnekleri, IReadOnlyList<string> giderOnekleri,
        CancellationToken ct = default);

    /// <summary>Ticari proje ham verisi.</summary>
    Task<PatronProjeHam> ProjeTicariAsync(string firmaKod, DateTime baslangic, DateTime bitisDahil,
        CancellationToken ct = default);

    /// <summary>Stok paneli ham verisi.</summary>
    Task<PatronStokPaneliHam> StokPaneliAsync(int[] depolar, string kirilim, DateTime baslangic,
        DateTime bitisDahil, PatronHesapKodlari.Panel grupIci, CancellationToken ct = default);

    /// <summary>Nakit akis paneli ham verisi.</summary>
    Task<PatronNakitPaneliHam> NakitAkisAsync(DateTime taramaBaslangic, DateTime taramaBitisDahil,
        CancellationToken ct = default);
}
