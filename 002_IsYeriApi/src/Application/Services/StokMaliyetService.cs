/*
 * Maintains a per-stock dollar cost snapshot by replaying stock movements and writes one log row
 * for each movement it processes. Each purchase that updates cost turns its net unit amount into
 * USD using the USD selling rate in effect on the movement's date. BootstrapAsync pages through
 * all movements with a (date, guid) cursor and writes every snapshot at the end.
 * IncrementalSyncAsync takes a capped batch from GetIslenmemisHareketlerAsync and writes only the
 * snapshots that changed. Both feed each movement through Islem, which mutates the shared snapshot
 * dictionary and log buffer. Reads multiply the stored dollar cost by the latest rate and can add
 * a sales-rep margin.
 */
using System.Diagnostics;
using IsYeriApi.Application.Common;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.StokMaliyet;
using IsYeriApi.Contracts.Tcmb;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

public class StokMaliyetService : IStokMaliyetService
{
    private readonly IStokMaliyetRepository _repo;
    private readonly ITcmbKurRepository _kurRepo;
    /// <summary>
    /// Every public method reads CurrentValue when it is called, so changed settings apply from the
    /// next call onward.
    /// </summary>
    private readonly IOptionsMonitor<StokMaliyetOptions> _options;
    private readonly ILogger<StokMaliyetService> _logger;

    public StokMaliyetService(
        IStokMaliyetRepository repo,
        ITcmbKurRepository kurRepo,
        IOptionsMonitor<StokMaliyetOptions> options,
        ILogger<StokMaliyetService> logger)
    {
        _repo = repo;
        _kurRepo = kurRepo;
        _options = options;
        _logger = logger;
    }

    public async Task<StokMaliyetBootstrapSonuc> BootstrapAsync(bool reset, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var opts = _options.CurrentValue;

        // Only the log is truncated here. Stored snapshots stay as they are until
        // UpsertSnapshotsAsync receives the same reset flag at the end.
        if (reset)
        {
            _logger.LogInformation("Bootstrap reset: STOK_MALIYET_HAREKET_LOG temizleniyor (snapshot yerinde kalır, replay sonunda tek işlemde değişir)");
            await _repo.TruncateLogForBootstrapAsync(ct);
        }

        // All USD rates are loaded once per run, so each movement's rate lookup happens in memory.
        var kurIndex = await KurIndex.LoadAsync(_kurRepo, ct);
        _logger.LogInformation("Kur indexi yüklendi: {Adet} satır", kurIndex.Count);

        // A reset replays from an empty state. Otherwise replay continues on top of the stored
        // snapshots. Every snapshot dictionary and set in this class uses the same comparer, so
        // stock code keys match consistently.
        var snapshots = reset
            ? new Dictionary<string, StokDolarMaliyetSnapshot>(DbCollation.Comparer)
            : new Dictionary<string, StokDolarMaliyetSnapshot>(await _repo.GetAllSnapshotsAsync(ct), DbCollation.Comparer);

        var sayac = new BootstrapSayac();
        // Bootstrap batch boyutunu aşmayacak şekilde bufferlı yaz
        var logBuffer = new List<StokMaliyetLogKayit>(opts.BootstrapBatchSize);

        // These form a cursor holding the date and guid of the previous batch's last row. It is
        // null on the first call. The cursor advances only to the last row, so this relies on
        // batches arriving in that order.
        DateOnly? sonTarih = null;
        Guid? sonGuid = null;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            var batch = await _repo.GetHareketlerBatchAsync(
                sonTarih, sonGuid, opts.BootstrapBatchSize, opts.DahilDepolar, ct);

            if (batch.Count == 0) break;

            foreach (var h in batch)
            {
                sayac.Toplam++;
                var tip = StokHareketTipi.Belirle(h.SthTip, h.SthEvrakTip, h.SthNormalIade, h.CariKodu);

                if (StokHareketTipi.AtlanirMi(tip))
                {
                    sayac.Transfer++;
                    continue;
                }

                Islem(h, tip, snapshots, kurIndex, logBuffer, sayac);
            }

            var last = batch[^1];
            sonTarih = last.Tarih;
            sonGuid = last.SthGuid;

            // The buffer is flushed only between batches, so it can grow to almost twice the batch
            // size. For example, with a size of 1000 and 600 logged rows per batch, it holds 600
            // rows and then 1200 before it is written.
            if (logBuffer.Count >= opts.BootstrapBatchSize)
            {
                await _repo.InsertLogBulkAsync(logBuffer, ct);
                logBuffer.Clear();
            }

            // A short batch means no rows remain, which saves one extra empty query.
            if (batch.Count < opts.BootstrapBatchSize) break;
        }

        if (logBuffer.Count > 0)
        {
            await _repo.InsertLogBulkAsync(logBuffer, ct);
            logBuffer.Clear();
        }

        // Every snapshot is written, including unchanged ones, and reset is passed through to the
        // upsert.
        var snapList = snapshots.Values.ToList();
        await _repo.UpsertSnapshotsAsync(snapList, reset, ct);

        sw.Stop();
        _logger.LogInformation(
            "Bootstrap tamamlandı: toplam {Toplam}, işlenen {Islenen}, giriş {Giris}, çıkış {Cikis}, iade {Iade}, transfer {Transfer}, diğer {Diger}, kursuz {Kursuz}, snapshot {Snap}, {Ms}ms",
            sayac.Toplam, sayac.Islenen, sayac.Giris, sayac.Cikis, sayac.Iade, sayac.Transfer,
            sayac.Diger, sayac.KurBulunamayan, snapList.Count, sw.ElapsedMilliseconds);

        return new StokMaliyetBootstrapSonuc(
            sayac.Toplam, sayac.Islenen, sayac.Giris, sayac.Cikis, sayac.Iade, sayac.Transfer,
            sayac.Diger, sayac.KurBulunamayan, snapList.Count, sw.ElapsedMilliseconds);
    }

    public async Task<int> IncrementalSyncAsync(int maxHareket, CancellationToken ct)
    {
        var opts = _options.CurrentValue;
        var batch = await _repo.GetIslenmemisHareketlerAsync(maxHareket, opts.DahilDepolar, ct);
        
        if (batch.Count == 0) return 0;

        var kurIndex = await KurIndex.LoadAsync(_kurRepo, ct);

        var snapshots = new Dictionary<string, StokDolarMaliyetSnapshot>(
            await _repo.GetAllSnapshotsAsync(ct), DbCollation.Comparer);

        var sayac = new BootstrapSayac();
        var logBuffer = new List<StokMaliyetLogKayit>(batch.Count);

        // Yalnız snapshot'ı gerçekten değişen stoklar yazılır.
        var degisenSnapshotlar = new HashSet<string>(DbCollation.Comparer);

        foreach (var h in batch)
        {
            var tip = StokHareketTipi.Belirle(h.SthTip, h.SthEvrakTip, h.SthNormalIade, h.CariKodu);

            if (StokHareketTipi.AtlanirMi(tip))
            {
                sayac.Transfer++;
                continue;
            }

            // Islem replaces a dictionary entry with a new instance only when a purchase updates
            // that stock. A reference comparison is therefore enough to detect both new stocks and
            // changed costs.
            var snapOncesi = snapshots.TryGetValue(h.StokKodu, out var s0)
                ? s0
                : null;

            Islem(h, tip, snapshots, kurIndex, logBuffer, sayac);

            if (snapshots.TryGetValue(h.StokKodu, out var snapSonrasi))
            {
                if (snapOncesi is null || !ReferenceEquals(snapOncesi, snapSonrasi))
                    degisenSnapshotlar.Add(h.StokKodu);
            }
        }

        if (logBuffer.Count > 0)
            await _repo.InsertLogBulkAsync(logBuffer, ct);

        if (degisenSnapshotlar.Count > 0)
        {
            var snapList = degisenSnapshotlar
                .Where(snapshots.ContainsKey)
                .Select(k => snapshots[k])
                .ToList();
            // False is passed for reset, so only the changed stocks are upserted.
            await _repo.UpsertSnapshotsAsync(snapList, false, ct);
        }

        _logger.LogInformation(
            "Incremental sync: {Islenen} hareket işlendi, {Snap} snapshot güncellendi",
            sayac.Islenen, degisenSnapshotlar.Count);
            
        // Skipped transfer movements are not included in the returned count.
        return sayac.Islenen;
    }

    /// <summary>
    /// Geri dönüş penceresindeki bayat (değişen/iptal/silinen) satış log
    /// satırlarını siler; arka plan koşusunda ayrıca giriş hareketlerindeki
    /// anomalileri uyarı olarak loglar.
    /// </summary>
    /// <returns>Silinen satış log satırı sayısı.</returns>
    public async Task<int> ReconcileSatisLoglariAsync(bool arkaPlan, CancellationToken ct)
    {
        // The look-back window in days, shared by the stale-log deletion and the anomaly summary.
        var gun = _options.CurrentValue.ReconcileGeriDonusGun;
        var silinen = await _repo.DeleteBayatSatisLoglariAsync(gun, ct);

        if (silinen > 0)
        {
            _logger.LogInformation(
                "Reconcile ({Mod}): {Silinen} bayat satış log satırı silindi (değişen/iptal/silinen) — incremental insert güncel değerlerle yeniden yazacak",
                arkaPlan ? "arka plan" : "talep-üzerine", silinen);
        }

        // The anomaly check runs only on background runs; on-demand runs just delete.
        if (arkaPlan)
        {
            var anomali = await _repo.GirisAnomaliOzetiAsync(gun, ct);
            if (anomali.DegerDegisen > 0)
            {
                _logger.LogWarning(
                    "Reconcile: {Adet} ALIŞ (giriş) hareketi değer değiştirmiş. Maliyet snapshot etkisi OTOMATİK yansıtılmaz — gerekirse 'POST /stoklar/maliyet/admin/bootstrap?reset=true' ile tam yeniden hesaplama yapın.",
                    anomali.DegerDegisen);
            }

            if (anomali.OluKilit > 0)
            {
                _logger.LogWarning(
                    "Reconcile: {Adet} stokun maliyet kilidi Mikro'da SİLİNMİŞ/İPTAL bir alış satırına bağlı — bu stoklar ŞU AN yanlış maliyet gösteriyor ve kendiliğinden düzelmez. Örnek: {Stoklar}. Çare: 'POST /stoklar/maliyet/admin/bootstrap?reset=true'.",
                    anomali.OluKilit, string.Join(", ", anomali.OluKilitStoklari));
            }
        }

        return silinen;
    }

    public async Task<StokMaliyetOkuma?> GetMaliyetAsync(
        string stokKodu, bool plasiyerMi, CancellationToken ct)
    {
        var snap = await _repo.GetSnapshotAsync(stokKodu, ct);
        if (snap is null) return null;

        // With no rate stored, no reading is returned, even if a snapshot exists.
        var kur = await _kurRepo.GetLatestAsync(ct);
        if (kur is null) return null;

        return BuildOkuma(snap, kur, plasiyerMi);
    }

    public async Task<IReadOnlyList<StokMaliyetOkuma>> GetTumMaliyetlerAsync(
        bool plasiyerMi, CancellationToken ct)
    {
        var snaps = await _repo.GetAllSnapshotsAsync(ct);
        if (snaps.Count == 0) return Array.Empty<StokMaliyetOkuma>();

        var kur = await _kurRepo.GetLatestAsync(ct);
        if (kur is null) return Array.Empty<StokMaliyetOkuma>();

        var liste = new List<StokMaliyetOkuma>(snaps.Count);
        foreach (var snap in snaps.Values)
            liste.Add(BuildOkuma(snap, kur, plasiyerMi));

        return liste;
    }

    private StokMaliyetOkuma BuildOkuma(
        StokDolarMaliyetSnapshot snap, TcmbKurOkumaSonuc kur, bool plasiyerMi)
    {
        // For example, a dollar cost of 2.5 at a rate of 32 gives 80. With a 15 percent margin,
        // the sales-rep price is 80 × 1.15 = 92.
        var tlMaliyet = snap.DolarMaliyeti * kur.UsdSatis;
        decimal? plasiyerFiyat = null;
        if (plasiyerMi)
        {
            var marj = _options.CurrentValue.PlasiyerMaliyetMarjiYuzde;
            plasiyerFiyat = tlMaliyet * (1m + marj / 100m);
        }

        return new StokMaliyetOkuma(
            snap.StokKodu,
            snap.DolarMaliyeti,
            kur.UsdSatis,
            tlMaliyet,
            plasiyerFiyat,
            snap.SonGirisTarihi,
            kur.KurTarihi);
    }

    private void Islem(
        StokHareketHam h,
        string tip,
        Dictionary<string, StokDolarMaliyetSnapshot> snapshots,
        KurIndex kurIndex,
        List<StokMaliyetLogKayit> logBuffer,
        BootstrapSayac sayac)
    {
        sayac.Islenen++;
        // The categories are checked in this order, so each movement increments exactly one of
        // these counters.
        if (StokHareketTipi.MaliyetiGunceller(tip)) sayac.Giris++;
        else if (StokHareketTipi.SatisMi(tip)) sayac.Cikis++;
        else if (StokHareketTipi.SatisIadesiMi(tip)) sayac.Iade++;
        else sayac.Diger++;

        // This is the rate for the movement's date, or for the latest earlier date. A movement
        // with no rate is still logged, but it cannot update cost.
        var kur = kurIndex.Lookup(h.Tarih);
        if (kur is null) sayac.KurBulunamayan++;

        decimal? netTutar = null;
        decimal? satisNetTutar = null;
        decimal? netTutarUsd = null;
        decimal? dolarMaliyetLog = null;

        // Maliyet Hesabı (Giriş)
        if (StokHareketTipi.MaliyetiGunceller(tip) && h.Miktar > 0 && h.Tutar.HasValue)
        {
            // This is a per-unit net amount in TL, so the resulting snapshot cost is a per-unit
            // dollar cost.
            netTutar = NetTutarHesapla(h);
            // For example, a net unit amount of 320 at a rate of 32 gives a cost of 10 USD per
            // unit.
            if (netTutar.HasValue && netTutar.Value > 0 && kur.HasValue && kur.Value > 0)
            {
                netTutarUsd = netTutar.Value / kur.Value;
                // The comparison uses >=, so a purchase on the same date as the current last entry
                // replaces it, and the later one in replay order wins.
                var eskiSnap = snapshots.TryGetValue(h.StokKodu, out var s) ? s : null;
                
                // Son giriş tarihinden daha eski bir veri gelirse snapshot'ı bozma (backdated entry)
                if (eskiSnap is null || h.Tarih >= eskiSnap.SonGirisTarihi)
                {
                    // Creating a new instance, rather than mutating the old one, is what lets
                    // IncrementalSyncAsync detect the change by reference.
                    snapshots[h.StokKodu] = new StokDolarMaliyetSnapshot(
                        h.StokKodu,
                        netTutarUsd.Value,
                        h.Tarih,
                        h.SthGuid,
                        h.Seri,
                        h.Sira,
                        netTutar,
                        kur);
                }
            }
        }

        // Satis NetTutar (Loglama için)
        if (StokHareketTipi.SatisMi(tip) || StokHareketTipi.SatisIadesiMi(tip))
        {
            // Purchases need a positive quantity, but sales and returns accept any nonzero
            // quantity, such as negative return amounts.
            if (h.Miktar != 0 && h.Tutar.HasValue)
            {
                satisNetTutar = NetTutarHesapla(h);
            }
        }
        // The log records the snapshot as it stands after this movement. That is the new cost for
        // an updating purchase and the current cost for any other movement, or null if the stock
        // has none yet.
        snapshots.TryGetValue(h.StokKodu, out var snap);
        dolarMaliyetLog = snap?.DolarMaliyeti;

        // The TL value uses the movement-date rate, not the latest rate that BuildOkuma uses.
        decimal? tlMaliyetLog = dolarMaliyetLog.HasValue && kur.HasValue
            ? dolarMaliyetLog.Value * kur.Value
            : null;

        logBuffer.Add(new StokMaliyetLogKayit(
            h.SthGuid, h.StokKodu, h.Tarih, tip, h.Miktar,
            netTutar, satisNetTutar, kur, netTutarUsd,
            dolarMaliyetLog, tlMaliyetLog));
    }

    private static decimal? NetTutarHesapla(StokHareketHam h)
    {
        // Returning null for zero quantity prevents a division by zero.
        if (!h.Tutar.HasValue || h.Miktar == 0) return null;
        var iskonto = (h.Iskonto1 ?? 0) + (h.Iskonto2 ?? 0) + (h.Iskonto3 ?? 0)
                       + (h.Iskonto4 ?? 0) + (h.Iskonto5 ?? 0) + (h.Iskonto6 ?? 0);
        // For example, an amount of 1000 with discounts of 100 and 50 and a quantity of 10 gives
        // (1000 − 150) / 10 = 85.
        return (h.Tutar.Value - iskonto) / h.Miktar;
    }

    /// <summary>
    /// Both sync paths share this counter set. Toplam is incremented only during bootstrap, and
    /// Transfer counts every movement that AtlanirMi skips.
    /// </summary>
    private sealed class BootstrapSayac
    {
        public int Toplam;
        public int Islenen;
        public int Giris;
        public int Cikis;
        public int Iade;
        public int Transfer;
        public int Diger;
        public int KurBulunamayan;
    }

    /// <summary>
    /// Holds rates as two parallel arrays indexed together: a date and its USD selling rate.
    /// </summary>
    private sealed class KurIndex
    {
        private readonly DateOnly[] _tarihler;
        private readonly decimal[] _kurlar;
        public int Count => _tarihler.Length;

        private KurIndex(DateOnly[] tarihler, decimal[] kurlar)
        {
            _tarihler = tarihler;
            _kurlar = kurlar;
        }

        /// <summary>
        /// Lookup's binary search relies on the repository returning dates in ascending order.
        /// </summary>
        public static async Task<KurIndex> LoadAsync(ITcmbKurRepository repo, CancellationToken ct)
        {
            var liste = await repo.GetAllUsdSatisAsync(ct);
            var tarihler = new DateOnly[liste.Count];
            var kurlar = new decimal[liste.Count];
            for (var i = 0; i < liste.Count; i++)
            {
                tarihler[i] = liste[i].Tarih;
                kurlar[i] = liste[i].UsdSatis;
            }

            return new KurIndex(tarihler, kurlar);
        }

        public decimal? Lookup(DateOnly tarih)
        {
            if (_tarihler.Length == 0) return null;

            // A miss yields the complement of the next larger index. With dates [Jan 1, Jan 3],
            // looking up Jan 2 returns ~1, giving idx 0 and the Jan 1 rate. Looking up a date
            // before Jan 1 returns ~0, giving idx −1 and null.
            var idx = Array.BinarySearch(_tarihler, tarih);
            if (idx < 0)
            {
                idx = ~idx - 1;
            }

            return idx >= 0 ? _kurlar[idx] : null;
        }
    }
}
