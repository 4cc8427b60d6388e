using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;

namespace IsYeriApi.Tests.Invoices;

/// <summary>Mikro web API'sinin test yerine geçeni: yalnız testin verdiği cevapları döner.</summary>
internal sealed class SahteMikro : IMikroApiClient
{
    public bool Kullanilabilir { get; set; } = true;
    public List<MikroGelenBelgeKaydi> GelenFaturalar { get; } = [];
    public Dictionary<string, string> Xmller { get; } = [];
    /// <summary>
    /// Receives the step number; the default accepts every step without a UUID.
    /// </summary>
    public Func<int, MikroFaturaGonderSonuc> Gonder { get; set; } = _ => MikroFaturaGonderSonuc.Kabul();
    public List<(string Seri, int Sira, int IslemTipi)> Gonderilenler { get; } = [];

    /// <summary>
    /// A null VKN returns every registered document.
    /// </summary>
    public Task<MikroGelenListeSonuc> GelenFaturaListesiAsync(DateTime ilkTarih, DateTime sonTarih, string? vkno = null, CancellationToken ct = default)
        => Task.FromResult(MikroGelenListeSonuc.Tamam([.. GelenFaturalar.Where(k => vkno is null || k.Vkn == vkno)]));

    /// <summary>UUID başına UBL cevabının gecikmesi (iptal edilebilir).</summary>
    public Dictionary<string, TimeSpan> Gecikmeler { get; } = [];

    public async Task<MikroXmlSonuc> BelgeXmlAsync(string uuid, MikroBelgeYonu yon, MikroGelenBelgeTuru tur, CancellationToken ct = default)
    {
        // An unlisted UUID gets no delay, and the delay stops when the token is cancelled, so a
        // caller's time budget can cut it short.
        await Task.Delay(Gecikmeler.GetValueOrDefault(uuid), ct);
        return Xmller.TryGetValue(uuid, out var xml) ? MikroXmlSonuc.Tamam(xml) : MikroXmlSonuc.Bulunamadi("yok");
    }

    public Task<MikroFaturaGonderSonuc> FaturaToEFaturaAsync(string seri, int sira, int islemTipi = 1, int? subeNo = null, CancellationToken ct = default)
    {
        // The call is recorded before the result, so rejected sends are counted as well.
        Gonderilenler.Add((seri, sira, islemTipi));
        return Task.FromResult(Gonder(islemTipi));
    }

    /// <summary>
    /// Members the invoice tests never use throw, so an unexpected call fails the test.
    /// </summary>
    public Task<MikroBelgeSonuc> GelenFaturaPdfAsync(string uuid, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<MikroGelenListeSonuc> GelenIrsaliyeListesiAsync(DateTime ilkTarih, DateTime sonTarih, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<MikroBelgeSonuc> GelenIrsaliyePdfAsync(string uuid, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<MikroMukellefSonuc> EMukellefSorgulaAsync(string vknTckn, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<MikroEIrsaliyeGonderSonuc> EIrsaliyeGonderAsync(string seri, int sira, int evrakTip = 1, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<MikroGonderilenIrsaliyeSonuc> GonderilenIrsaliyeListesiAsync(DateTime ilkTarih, DateTime sonTarih, CancellationToken ct = default) => throw new NotSupportedException();
}

/// <summary>ERP tarafı: belgenin durumu, EFR bayrağı ve GİB numarası testte verilir.</summary>
internal sealed class SahteGonderimRepo(FaturaGonderimDurumu durum) : IFaturaGonderimRepository
{
    public bool Efr { get; set; }
    public string? GibNo { get; set; }
    public int Kilitlenen { get; private set; }

    /// <summary>
    /// Every call returns the same state instance given to the constructor.
    /// </summary>
    public Task<FaturaGonderimDurumu?> DurumGetirAsync(string seri, int sira, CancellationToken ct = default) => Task.FromResult<FaturaGonderimDurumu?>(durum);
    /// <summary>
    /// EFR and the GİB number are what the check after sending reads; EFR defaults to false.
    /// </summary>
    public Task<bool?> EfrMiAsync(string seri, int sira, CancellationToken ct = default) => Task.FromResult<bool?>(Efr);
    public Task<string?> GibNoAsync(string seri, int sira, CancellationToken ct = default) => Task.FromResult(GibNo);
    /// <summary>
    /// Always reports one affected row.
    /// </summary>
    public Task<int> EfrDamgalaAsync(string seri, int sira, CancellationToken ct = default) => Task.FromResult(1);
    /// <summary>
    /// Returns the running lock count, which tests read from Kilitlenen.
    /// </summary>
    public Task<int> KilitleAsync(string seri, int sira, CancellationToken ct = default) => Task.FromResult(++Kilitlenen);
    public Task<IReadOnlyList<FaturaBaglamaBekleyen>> BaglanmamislarAsync(IReadOnlyList<string> seriler, int gunPenceresi, int enFazla, CancellationToken ct = default)
        => throw new NotSupportedException();
}

/// <summary>Kuyruğun yalnız gönderimin okuduğu/yazdığı uUID kanıtı.</summary>
internal sealed class SahteKuyruk : IFaturaKuyrukRepository
{
    /// <summary>
    /// Keyed by the exact series string and order number.
    /// </summary>
    public Dictionary<(string, int), string> Uuidler { get; } = [];
    public List<FaturaUuidKaydi> UuidliSatirlar { get; } = [];
    public List<(long Id, string Durum, string? GibNo)> Yazilanlar { get; } = [];

    public Task<FaturaKuyrukAyari> AyarGetirAsync(CancellationToken ct = default) => Task.FromResult(new FaturaKuyrukAyari(true, false, null, 3, 2));
    /// <summary>
    /// There is never an existing queue row.
    /// </summary>
    public Task<FaturaKuyrukSatiri?> SatirAsync(string seri, int sira, CancellationToken ct = default) => Task.FromResult<FaturaKuyrukSatiri?>(null);
    public Task<string?> UuidOkuAsync(string seri, int sira, CancellationToken ct = default) => Task.FromResult(Uuidler.GetValueOrDefault((seri, sira)));
    /// <summary>
    /// Overwrites any earlier UUID and always reports success.
    /// </summary>
    public Task<bool> UuidYazAsync(string seri, int sira, string uuid, CancellationToken ct = default) { Uuidler[(seri, sira)] = uuid; return Task.FromResult(true); }

    public Task<FaturaKuyrukSatiri?> SirayaAlAsync(string seri, int sira, int? kullaniciId, string? kullaniciAd, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<bool> VazgecAsync(string seri, int sira, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<FaturaKuyrukSatiri>> ListeAsync(bool yalnizAcik, int enFazla, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<FaturaKuyrukSatiri>> OnarilacakSatirlarAsync(int enFazla, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<FaturaUuidKaydi>> UuidliSatirlarAsync(int gunPenceresi, int enFazla, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<FaturaUuidKaydi>>(UuidliSatirlar);
    public Task<bool> OtomatikSirayaAlAsync(long id, string? neden, CancellationToken ct = default) => throw new NotSupportedException();
    public Task DenemeBasladiAsync(long id, CancellationToken ct = default) => throw new NotSupportedException();
    /// <summary>
    /// Records each status write so tests can check what was written and in what order.
    /// </summary>
    public Task DurumYazAsync(long id, string durum, string? gibNo = null, string? hata = null, CancellationToken ct = default) { Yazilanlar.Add((id, durum, gibNo)); return Task.CompletedTask; }
    public Task BeklemeYazAsync(long id, string? neden, CancellationToken ct = default) => throw new NotSupportedException();
    public Task DuraklatAsync(string neden, CancellationToken ct = default) => throw new NotSupportedException();
    public Task DevamEtAsync(int? kullaniciId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task KosuDamgalaAsync(string sonuc, CancellationToken ct = default) => throw new NotSupportedException();
}

/// <summary>Gelen belgelerin ERP tarafı: VKN → cari, işlenmiş UUID'ler ve defterdeki alış faturaları.</summary>
internal sealed class SahteGelenBelgeRepo : IGelenBelgeRepository
{
    public List<GelenBelgeCariKaydi> Cariler { get; } = [];
    public HashSet<string> Beklemeyenler { get; } = [];
    public List<DefterDalrezaFaturasi> Defter { get; } = [];

    /// <summary>
    /// VKNs match exactly; each VKN maps to at most the accounts added for it.
    /// </summary>
    public Task<IReadOnlyList<GelenBelgeCariKaydi>> VknCarileriAsync(IReadOnlyCollection<string> vknler, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<GelenBelgeCariKaydi>>([.. Cariler.Where(c => vknler.Contains(c.Vkn))]);
    /// <summary>
    /// Returns the subset of the asked UUIDs that the test marked as processed.
    /// </summary>
    public Task<IReadOnlyCollection<string>> BeklemeyenUuidlerAsync(IReadOnlyCollection<string> uuidler, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyCollection<string>>([.. uuidler.Where(Beklemeyenler.Contains)]);
    public Task<string?> CariVknAsync(string cariKod, CancellationToken ct = default)
        => Task.FromResult(Cariler.FirstOrDefault(c => c.CariKod == cariKod)?.Vkn);
    /// <summary>
    /// Returns every booked entry regardless of VKN or date range, so the test data decides what
    /// can match.
    /// </summary>
    public Task<IReadOnlyList<DefterDalrezaFaturasi>> DefterdekiDalrezaFaturalariAsync(IReadOnlyCollection<string> vknler, DateTime baslangic, DateTime bitis, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<DefterDalrezaFaturasi>>(Defter);
}
