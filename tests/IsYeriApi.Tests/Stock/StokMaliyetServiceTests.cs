using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.StokMaliyet;
using IsYeriApi.Contracts.Tcmb;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace IsYeriApi.Tests.Stock;

/// <summary>Dolar maliyetinin hareket geçmişinden kuruluşu: tip sınıflaması, iskonto, kur arama, geriye tarihli giriş.</summary>
public class StokMaliyetServiceTests
{
    /// <summary>
    /// The fake rate repo has a rate for G1 but not for G2, so a G2 lookup falls back to G1's rate
    /// of 20.
    /// </summary>
    private static readonly DateOnly G1 = new(2024, 1, 1), G2 = new(2024, 1, 2);

    private static StokHareketHam Hareket(DateOnly tarih, byte tip, byte evrakTip, byte iade, decimal miktar,
        decimal tutar, decimal? isk1 = null, decimal? isk2 = null, string? cari = null, string stok = "A") =>
        new(Guid.NewGuid(), stok, tarih, tip, evrakTip, iade, miktar, null, tutar, isk1, isk2, null, null, null, null,
            "S", 1, DateTime.Now, cari);

    /// <summary>
    /// sonKur is the latest rate, 30 by default. Passing null makes GetLatestAsync return null.
    /// </summary>
    private static StokMaliyetService Servis(SahteMaliyetRepo repo, decimal? sonKur = 30m) =>
        new(repo, new SahteKurRepo(sonKur), new SabitAyar<StokMaliyetOptions>(new StokMaliyetOptions()),
            NullLogger<StokMaliyetService>.Instance);

    [Fact]
    public async Task Bootstrap_giris_maliyetini_kilitler_transfer_ve_geriye_tarihli_girisi_atlar()
    {
        var repo = new SahteMaliyetRepo(
            // Giriş faturası: (1000 - 50 - 30) / 4 = 230 TL; 02.01'de kur yok → 01.01 kuru 20 → 11,5 USD.
            Hareket(G2, 0, 3, 0, 4, 1000, 50, 30),
            // Geriye tarihli giriş kilitli maliyeti bozmaz.
            Hareket(G1, 0, 3, 0, 1, 400),
            Hareket(G2, 2, 2, 0, 1, 10),
            // 120'li cari üzerinde çıkış yönlü iade satış iadesinin iptalidir → satış.
            Hareket(G2, 1, 4, 1, 1, 300, cari: "120.01.001"),
            // İlk kurdan önceki hareket kursuz sayılır.
            Hareket(new DateOnly(2023, 12, 31), 1, 4, 0, 1, 100));

        // With reset: true the log is truncated before rebuilding, which the Truncate flag checks.
        var sonuc = await Servis(repo).BootstrapAsync(reset: true, CancellationToken.None);

        // The type counts cover all five rows (2 + 2 + 0 + 1). The pre-rate row is counted as an
        // output but left out of the four processed. The return row lands in outputs, not returns.
        Assert.Equal((5, 4, 2, 2, 0, 1, 1), (sonuc.ToplamHareket, sonuc.IslenenHareket, sonuc.GirisHareketi,
            sonuc.CikisHareketi, sonuc.IadeHareketi, sonuc.TransferHareketi, sonuc.KurBulunamayanHareket));
        // All rows use stock "A", so exactly one snapshot is written.
        var snap = Assert.Single(repo.Yazilan);
        Assert.Equal(11.5m, snap.DolarMaliyeti);
        Assert.Equal(G2, snap.SonGirisTarihi);
        Assert.True(repo.Truncate);
        Assert.Equal(4, repo.Log.Count);
        Assert.Equal("satis_iade_iptal", repo.Log[2].HareketTipi);
    }

    [Fact]
    public async Task Maliyet_son_kurla_okunur_plasiyere_marj_eklenir_kur_yoksa_null()
    {
        // The snapshot holds 10 USD for "A", and nothing for "B".
        var repo = new SahteMaliyetRepo { Snapshotlar = { ["A"] = new StokDolarMaliyetSnapshot("A", 10m, G1, null, null, null, null, null) } };

        var okuma = await Servis(repo).GetMaliyetAsync("A", plasiyerMi: true, CancellationToken.None);
        // 10 USD × latest rate 30 = 300 TL. The default options add a margin for plasiyer, here
        // 315 / 300 = 5%.
        Assert.Equal(300m, okuma!.TlMaliyeti);
        Assert.Equal(315m, okuma.TlMaliyetiPlasiyer);
        // A non-plasiyer caller gets no plasiyer price at all, not a copy of TlMaliyeti.
        Assert.Null((await Servis(repo).GetMaliyetAsync("A", plasiyerMi: false, CancellationToken.None))!.TlMaliyetiPlasiyer);

        // With no latest rate the whole result is null rather than a zero TL figure.
        Assert.Null(await Servis(repo, sonKur: null).GetMaliyetAsync("A", true, CancellationToken.None));
        Assert.Null(await Servis(repo).GetMaliyetAsync("B", true, CancellationToken.None));
    }

    /// <summary>
    /// Ignores the cursor, batch size and depot filter.
    /// </summary>
    private sealed class SahteMaliyetRepo(params StokHareketHam[] hareketler) : IStokMaliyetRepository
    {
        private bool _okundu;
        public Dictionary<string, StokDolarMaliyetSnapshot> Snapshotlar { get; } = [];
        public List<StokDolarMaliyetSnapshot> Yazilan { get; } = [];
        public List<StokMaliyetLogKayit> Log { get; } = [];
        public bool Truncate { get; private set; }

        public Task<IReadOnlyList<StokHareketHam>> GetHareketlerBatchAsync(DateOnly? sonTarih, Guid? sonGuid, int batchSize, int[] dahilDepolar, CancellationToken ct)
        {
            // Returns every row on the first call and an empty list after that, so the caller's
            // batch loop ends after one batch.
            IReadOnlyList<StokHareketHam> sonuc = _okundu ? [] : hareketler;
            _okundu = true;
            return Task.FromResult(sonuc);
        }

        public Task<IReadOnlyList<StokHareketHam>> GetIslenmemisHareketlerAsync(int limit, int[] dahilDepolar, CancellationToken ct) =>
            GetHareketlerBatchAsync(null, null, limit, dahilDepolar, ct);
        public Task<IReadOnlyDictionary<string, StokDolarMaliyetSnapshot>> GetAllSnapshotsAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyDictionary<string, StokDolarMaliyetSnapshot>>(Snapshotlar);
        public Task<StokDolarMaliyetSnapshot?> GetSnapshotAsync(string stokKodu, CancellationToken ct) =>
            Task.FromResult(Snapshotlar.GetValueOrDefault(stokKodu));
        public Task<int> UpsertSnapshotsAsync(IReadOnlyList<StokDolarMaliyetSnapshot> snapshots, bool bayatSil, CancellationToken ct)
        {
            Yazilan.AddRange(snapshots);
            return Task.FromResult(snapshots.Count);
        }
        public Task<int> InsertLogBulkAsync(IReadOnlyList<StokMaliyetLogKayit> kayitlar, CancellationToken ct)
        {
            Log.AddRange(kayitlar);
            return Task.FromResult(kayitlar.Count);
        }
        public Task<int> DeleteBayatSatisLoglariAsync(int geriDonusGun, CancellationToken ct) => Task.FromResult(0);
        public Task<GirisAnomaliOzeti> GirisAnomaliOzetiAsync(int geriDonusGun, CancellationToken ct) => Task.FromResult(new GirisAnomaliOzeti(0, 0, []));
        public Task TruncateLogForBootstrapAsync(CancellationToken ct)
        {
            Truncate = true;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Known rates exist only for 01.01 (20) and 03.01 (21). The latest rate is stamped G2.
    /// </summary>
    private sealed class SahteKurRepo(decimal? sonKur) : ITcmbKurRepository
    {
        public Task<IReadOnlyList<(DateOnly Tarih, decimal UsdSatis)>> GetAllUsdSatisAsync(CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<(DateOnly, decimal)>>([(G1, 20m), (new DateOnly(2024, 1, 3), 21m)]);
        public Task<TcmbKurOkumaSonuc> GetLatestAsync(CancellationToken ct = default) =>
            Task.FromResult(sonKur is { } k ? new TcmbKurOkumaSonuc(G2, G2, k, null) : null!);
        public Task<int> UpsertManyAsync(IReadOnlyList<TcmbKurKayit> kayitlar, CancellationToken ct = default) => throw new NotSupportedException();
        public Task UpsertAsync(TcmbKurKayit kayit, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<TcmbKurOkumaSonuc> GetByDateOrPrevAsync(DateOnly tarih, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlySet<DateOnly>> GetExistingDatesAsync(DateOnly baslangic, DateOnly bitis, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
