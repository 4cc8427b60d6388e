using System.Data;
using System.Text;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Uygulamadan kesilen satış irsaliyeleri. Kalemler Mikro'ya fiyatsız çıkış irsaliyesi
/// (STOK_HAREKETLERI, evrak tipi 1) olarak yazılır, fiyatı fatura kesilince beyaz kağıtta verilir;
/// ayar açıksa e-İrsaliye detayı (taşıyıcı ve araç plakası) eklenir; uygulamanın kaydı APP_IRSALIYE'dir
/// (AKTIF / IPTAL). Seri Irsaliye:Seri ayarıdır; sıra numarası bu seride belgeyi tanımlar.
/// </summary>
public class IrsaliyeRepository : IIrsaliyeRepository
{
    private const string BosGuid = "00000000-0000-0000-0000-000000000000";

    /// <summary>Mikro'nun irsaliye ekranının menü numarası.</summary>
    private const string IrsaliyeMenuNo = "12310";

    private readonly SqlConnectionFactory _connectionFactory;
    private readonly IConfiguration _yapilandirma;

    public IrsaliyeRepository(SqlConnectionFactory connectionFactory, IConfiguration yapilandirma)
    {
        _connectionFactory = connectionFactory;
        _yapilandirma = yapilandirma;
    }

    /// <summary>
    /// Built from configuration on every access; this class caches nothing.
    /// </summary>
    private IrsaliyeOptions Ayar => IrsaliyeOptions.Oku(_yapilandirma);

    /// <summary>Canlı satış irsaliyesi satırı (alias a).</summary>
    private static string IrsaliyeKosul(string a) =>
        $"{a}.sth_iptal = 0 AND {a}.sth_evraktip = 1 AND {a}.sth_tip = 1 AND ISNULL({a}.sth_normal_iade, 0) = 0";

    /// <summary>
    /// Net line amount: tutar minus six discounts plus tax. For example tutar 100, iskonto1 10 and
    /// vergi 18 give 108. Lines written by this class have all of these at 0.
    /// </summary>
    private static string NetIfade(string a) =>
        $"{a}.sth_tutar - ISNULL({a}.sth_iskonto1, 0) - ISNULL({a}.sth_iskonto2, 0) - ISNULL({a}.sth_iskonto3, 0) " +
        $"- ISNULL({a}.sth_iskonto4, 0) - ISNULL({a}.sth_iskonto5, 0) - ISNULL({a}.sth_iskonto6, 0) + ISNULL({a}.sth_vergi, 0)";

    /// <summary>Belgenin özet kolonları (OUTER APPLY k), verilen seri ve sıra ifadelerine bağlı.</summary>
    private static string OzetApply(string seriIfade, string siraIfade) => $@"
        OUTER APPLY (
            SELECT MIN(s.sth_tarih) AS tarih, MIN(s.sth_cari_kodu) AS cari, MIN(s.sth_cari_srm_merkezi) AS srmrk,
                   MIN(s.sth_plasiyer_kodu) AS plasiyer, MIN(s.sth_cikis_depo_no) AS depo, MIN(s.sth_aciklama) AS aciklama,
                   COUNT(*) AS satir, ISNULL(SUM({NetIfade("s")}), 0) AS tutar,
                   MAX(CASE WHEN s.sth_fat_uid <> '{BosGuid}' THEN 1 ELSE 0 END) AS faturali,
                   MAX(CASE WHEN ISNULL(s.sth_kilitli, 0) <> 0 THEN 1 ELSE 0 END) AS kilitli
              FROM dbo.STOK_HAREKETLERI s
             WHERE {IrsaliyeKosul("s")} AND s.sth_evrakno_seri = {seriIfade} AND s.sth_evrakno_sira = {siraIfade}) k
        LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som ON som.som_kod = k.srmrk AND som.som_iptal = 0";

    public async Task<IReadOnlyList<IrsaliyeDto>> GetListeAsync(string? temsilciKodu, DateTime baslangic, string? durum)
    {
        // For example "A1, B2," gives A1 and B2; empty or null input gives no codes and no
        // salesperson filter.
        var kodlar = (temsilciKodu ?? "").Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
        var sql = new StringBuilder($@"
            SELECT ai.id, ai.seri, ai.sira, ai.tarih, ai.cari_kod, ai.cari_unvan, ai.durum, ai.olusturan_adi, ai.olusturma_t,
                   k.srmrk, som.som_isim AS srmrk_isim, k.plasiyer, k.depo, k.aciklama, k.satir, k.tutar, k.faturali, k.kilitli
              FROM dbo.APP_IRSALIYE ai
              {OzetApply("ai.seri", "ai.sira")}
             WHERE ai.tarih >= @bas");
        if (!string.IsNullOrWhiteSpace(durum)) sql.Append(" AND ai.durum = @durum");
        // The filter uses k.plasiyer from live lines. A cancelled document has no live lines, so
        // its plasiyer is NULL and it never appears when codes are given.
        if (kodlar.Count > 0)
            sql.Append($" AND k.plasiyer COLLATE Turkish_CI_AI IN ({string.Join(", ", kodlar.Select((_, i) => $"@pk{i} COLLATE Turkish_CI_AI"))})");
        sql.Append(" ORDER BY ai.tarih DESC, ai.sira DESC");

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        await using var cmd = new SqlCommand(sql.ToString(), conn) { CommandTimeout = 60 };
        // Only the date part is sent; the list includes the whole start day.
        cmd.Parameters.Add("@bas", SqlDbType.Date).Value = baslangic.Date;
        if (!string.IsNullOrWhiteSpace(durum)) cmd.Parameters.AddWithValue("@durum", durum.Trim());
        for (int i = 0; i < kodlar.Count; i++) cmd.Parameters.AddWithValue($"@pk{i}", kodlar[i]);
        var liste = new List<IrsaliyeDto>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            liste.Add(Baslik(r, r.GetDateTimeOrNull("tarih")));
        return liste;
    }

    /// <summary>
    /// The date is passed in separately. olusturma_t is marked UTC without conversion.
    /// </summary>
    private static IrsaliyeDto Baslik(SqlDataReader r, DateTime? tarih) => new()
    {
        Id = r["id"] is DBNull ? 0 : Convert.ToInt64(r["id"]),
        Seri = r.GetStringOrNull("seri")?.Trim(),
        Sira = r.GetInt32OrZero("sira"),
        Tarih = tarih,
        CariKodu = r.GetStringOrNull("cari_kod")?.Trim(),
        CariUnvan = r.GetStringOrNull("cari_unvan")?.Trim(),
        SrmrkKodu = r.GetStringOrNull("srmrk")?.Trim() is { Length: > 0 } srm ? srm : null,
        SrmrkIsim = r.GetStringOrNull("srmrk_isim")?.Trim(),
        Plasiyer = r.GetStringOrNull("plasiyer")?.Trim(),
        DepoNo = r.GetInt32OrZero("depo"),
        Aciklama = r.GetStringOrNull("aciklama")?.Trim() is { Length: > 0 } ack ? ack : null,
        SatirSayisi = r.GetInt32OrZero("satir"),
        ToplamTutar = r.GetDecimalOrZero("tutar"),
        Durum = r.GetStringOrNull("durum")?.Trim(),
        Faturalandi = r.GetInt32OrZero("faturali") == 1,
        Kilitli = r.GetInt32OrZero("kilitli") == 1,
        OlusturanAdi = r.GetStringOrNull("olusturan_adi")?.Trim(),
        OlusturmaT = r.GetDateTimeOrNull("olusturma_t") is { } t ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : null,
    };

    public async Task<IrsaliyeKalemlerResponseDto> GetKalemlerAsync(int sira)
    {
        var seri = SeriGerekli();
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        IrsaliyeDto baslik;
        // FROM (SELECT 1) always gives one row. The app record is the newest APP_IRSALIYE row for
        // this number and the lines' cari; without one, Id is 0.
        await using (var cmd = new SqlCommand($@"
            SELECT ai.id, @seri AS seri, @sira AS sira, k.cari AS cari_kod, c.cari_unvan1 AS cari_unvan, ai.durum,
                   ai.olusturan_adi, ai.olusturma_t, k.tarih, k.srmrk, som.som_isim AS srmrk_isim, k.plasiyer, k.depo,
                   k.aciklama, k.satir, k.tutar, k.faturali, k.kilitli
              FROM (SELECT 1 AS x) d
              {OzetApply("@seri", "@sira")}
              LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = k.cari
              OUTER APPLY (SELECT TOP 1 a.id, a.durum, a.olusturan_adi, a.olusturma_t FROM dbo.APP_IRSALIYE a
                            WHERE a.seri = @seri AND a.sira = @sira AND a.cari_kod = k.cari
                            ORDER BY a.id DESC) ai", conn) { CommandTimeout = 60 })
        {
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
            await using var r = await cmd.ExecuteReaderAsync();
            // Returns null when the number has no live lines in the configured series.
            if (!await r.ReadAsync() || r.GetInt32OrZero("satir") == 0) return null!;
            baslik = Baslik(r, r.GetDateTimeOrNull("tarih"));
        }

        var satirlar = new List<IrsaliyeSatirDto>();
        await using (var cmd = new SqlCommand($@"
            SELECT s.sth_stok_kod AS stok, sto.sto_isim AS isim, s.sth_aciklama AS aciklama, s.sth_miktar AS miktar,
                   sto.sto_birim1_ad AS birim
              FROM dbo.STOK_HAREKETLERI s
              LEFT JOIN dbo.STOKLAR sto ON sto.sto_kod = s.sth_stok_kod
             WHERE {IrsaliyeKosul("s")} AND s.sth_evrakno_seri = @seri AND s.sth_evrakno_sira = @sira
             ORDER BY s.sth_satirno", conn) { CommandTimeout = 60 })
        {
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                satirlar.Add(new IrsaliyeSatirDto
                {
                    SiraNo = satirlar.Count + 1,
                    StokKodu = r.GetStringOrNull("stok")?.Trim()!,
                    Isim = r.GetStringOrNull("isim")?.Trim()!,
                    Aciklama = r.GetStringOrNull("aciklama")?.Trim() is { Length: > 0 } a ? a : null!,
                    Miktar = r.GetDecimalOrZero("miktar"),
                    Birim = r.GetStringOrNull("birim")?.Trim()!,
                });
        }
        return new IrsaliyeKalemlerResponseDto { Baslik = baslik, Satirlar = satirlar };
    }

    public async Task<IrsaliyeSahiplikDto?> GetSahiplikAsync(int sira)
    {
        var seri = SeriGerekli();
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        return await SahiplikOkuAsync(conn, null, seri, sira);
    }

    /// <summary>
    /// Owner of the document is taken from its first live line by sth_satirno. Returns null when no
    /// live line exists. The salesperson is empty when the line has none.
    /// </summary>
    private static async Task<IrsaliyeSahiplikDto?> SahiplikOkuAsync(SqlConnection conn, SqlTransaction? tx, string seri, int sira)
    {
        await using var cmd = new SqlCommand($@"
            SELECT TOP 1 LTRIM(RTRIM(s.sth_cari_kodu)) AS cari, LTRIM(RTRIM(ISNULL(s.sth_plasiyer_kodu, N''))) AS satici
              FROM dbo.STOK_HAREKETLERI s
             WHERE {IrsaliyeKosul("s")} AND s.sth_evrakno_seri = @seri AND s.sth_evrakno_sira = @sira
             ORDER BY s.sth_satirno", conn, tx) { CommandTimeout = 30 };
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
        cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new IrsaliyeSahiplikDto(r.GetStringOrNull("cari") ?? "", r.GetStringOrNull("satici") ?? "");
    }

    public async Task<IrsaliyeOlusturResponse> OlusturAsync(IrsaliyeOlusturRequest req, short mikroKulNo, string kullaniciAdi, int kullaniciId)
    {
        var (ayar, depo, satirlar) = Dogrula(req);
        var seri = ayar.Seri!;
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            // UPDLOCK with HOLDLOCK keeps this series' type-1 lines and the key range behind MAX
            // locked until commit. A second create for the same series therefore waits and cannot
            // take the same number. An empty series starts at 1. @now is UTC shifted by a fixed
            // three hours.
            await using var bas = new SqlCommand(@"
                SET XACT_ABORT ON; SET NOCOUNT ON;
                DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());
                SELECT ISNULL(MAX(sth_evrakno_sira), 0) + 1 AS sira, @now AS simdi,
                       (SELECT TOP 1 cari_unvan1 FROM dbo.CARI_HESAPLAR WHERE cari_kod = @cari AND cari_iptal = 0) AS unvan,
                       (SELECT TOP 1 LEFT(LTRIM(RTRIM(ISNULL(cari_temsilci_kodu, N''))), 25) FROM dbo.CARI_HESAPLAR WHERE cari_kod = @cari) AS satici
                  FROM dbo.STOK_HAREKETLERI WITH (UPDLOCK, HOLDLOCK)
                 WHERE sth_evrakno_seri = @seri AND sth_evraktip = 1", conn, tx) { CommandTimeout = 60 };
            bas.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
            bas.Parameters.Add("@cari", SqlDbType.NVarChar, 25).Value = req.CariKod.Trim();
            int sira; DateTime simdi; string? unvan; string satici;
            await using (var r = await bas.ExecuteReaderAsync())
            {
                // The aggregate always yields one row, so sira is at least 1.
                await r.ReadAsync();
                sira = r.GetInt32OrZero("sira");
                simdi = (DateTime)r["simdi"];
                unvan = r.GetStringOrNull("unvan")?.Trim();
                satici = r.GetStringOrNull("satici") ?? "";
            }
            // Raised when the cari does not exist or is cancelled. The catch rolls back and
            // releases the number lock.
            if (unvan is null) throw new GecersizIrsaliyeException("Cari bulunamadı.");

            // Lines, optional e-İrsaliye detail and the app row commit together or not at all.
            await SatirlariYazAsync(conn, tx, seri, sira, simdi, simdi.Date, req, depo, satici, satirlar, mikroKulNo);
            // A null setting counts as off.
            if (ayar.EIrsaliyeKaydi == true)
                await EIrsaliyeYazAsync(conn, tx, seri, sira, simdi, req, ayar.TasiyiciAliciCari == true, mikroKulNo);

            // The app row's tarih is the same day as the lines' sth_tarih, which the edit matching
            // relies on.
            await using (var app = new SqlCommand(@"
                INSERT INTO dbo.APP_IRSALIYE (seri, sira, tarih, cari_kod, cari_unvan, durum, olusturan_id, olusturan_adi)
                VALUES (@seri, @sira, CAST(@now AS date), @cari, @unvan, N'AKTIF', @kid, @kadi);", conn, tx))
            {
                app.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
                app.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
                app.Parameters.Add("@now", SqlDbType.DateTime).Value = simdi;
                app.Parameters.Add("@cari", SqlDbType.NVarChar, 25).Value = req.CariKod.Trim();
                app.Parameters.Add("@unvan", SqlDbType.NVarChar, 200).Value = unvan;
                app.Parameters.Add("@kid", SqlDbType.Int).Value = kullaniciId;
                // A null user name is stored as NULL.
                app.Parameters.Add("@kadi", SqlDbType.NVarChar, 100).Value = (object?)kullaniciAdi ?? DBNull.Value;
                await app.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
            return new IrsaliyeOlusturResponse { Seri = seri, Sira = sira, SatirSayisi = satirlar.Count };
        }
        catch
        {
            // Rollback is attempted only while the connection is still open. The original
            // exception is rethrown either way.
            if (tx.Connection is { State: ConnectionState.Open }) await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Düzenlemede belgenin tarihi (APP_IRSALIYE eşleşmesi seri, sıra, cari ve tarihle yapılır) eski
    /// satırlardan okunur, eski satırlar silinir: numarada iptalli kopyası kalmaz (NumaraTasiSql canlı
    /// satırları sayıp hepsini taşır).
    /// </summary>
    public static readonly string DuzenleSilSql = $@"
        SET XACT_ABORT ON; SET NOCOUNT ON;
        DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());
        DECLARE @gun datetime = (SELECT MIN(s.sth_tarih) FROM dbo.STOK_HAREKETLERI s
                                  WHERE {IrsaliyeKosul("s")} AND s.sth_evrakno_seri = @seri AND s.sth_evrakno_sira = @sira);
        DELETE s FROM dbo.STOK_HAREKETLERI s
         WHERE {IrsaliyeKosul("s")} AND s.sth_evrakno_seri = @seri AND s.sth_evrakno_sira = @sira;
        SELECT @now AS simdi, @gun AS gun;";

    public async Task<IrsaliyeOlusturResponse> DuzenleAsync(int sira, IrsaliyeOlusturRequest req, short mikroKulNo, string kullaniciAdi,
        int kullaniciId, bool tamErisim, string? temsilciKodlari)
    {
        var (ayar, depo, satirlar) = Dogrula(req);
        var seri = ayar.Seri!;
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            var sahip = await DegistirilebilirAsync(conn, tx, seri, sira, tamErisim, temsilciKodlari);
            // APP_IRSALIYE rows are matched by seri, sıra and cari, so changing the cari would
            // orphan the app record.
            if (!string.Equals(sahip.CariKod, req.CariKod.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new GecersizIrsaliyeException("İrsaliyenin carisi değiştirilemez.");
            DateTime simdi, gun;
            // DuzenleSilSql reads the document date before deleting, so rewritten lines keep the
            // original date. The delete removes rows instead of cancelling them, so no cancelled
            // copy stays under this number.
            await using (var sil = new SqlCommand(DuzenleSilSql, conn, tx) { CommandTimeout = 60 })
            {
                sil.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
                sil.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
                await using var r = await sil.ExecuteReaderAsync();
                await r.ReadAsync();
                simdi = (DateTime)r["simdi"];
                // The live lines were found and locked by DegistirilebilirAsync in this
                // transaction, so gun cannot be NULL here.
                gun = (DateTime)r["gun"];
            }
            // The original salesperson and date are reused. Only the stock lines are rewritten;
            // the e-İrsaliye detail and the APP_IRSALIYE row stay as they were.
            await SatirlariYazAsync(conn, tx, seri, sira, simdi, gun, req, depo, sahip.SaticiKodu, satirlar, mikroKulNo);
            await tx.CommitAsync();
            return new IrsaliyeOlusturResponse { Seri = seri, Sira = sira, SatirSayisi = satirlar.Count };
        }
        catch
        {
            if (tx.Connection is { State: ConnectionState.Open }) await tx.RollbackAsync();
            throw;
        }
    }

    public async Task IptalAsync(int sira, short mikroKulNo, int kullaniciId, bool tamErisim, string? temsilciKodlari)
    {
        var seri = SeriGerekli();
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            var sahip = await DegistirilebilirAsync(conn, tx, seri, sira, tamErisim, temsilciKodlari);
            // Cancel marks lines and e-İrsaliye detail as iptal instead of deleting them. Only an
            // AKTIF app row with the same cari moves to IPTAL.
            await using var cmd = new SqlCommand($@"
                SET XACT_ABORT ON;
                DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());
                UPDATE s SET s.sth_iptal = 1, s.sth_lastup_user = @mu, s.sth_lastup_date = @now
                  FROM dbo.STOK_HAREKETLERI s
                 WHERE {IrsaliyeKosul("s")} AND s.sth_evrakno_seri = @seri AND s.sth_evrakno_sira = @sira;
                UPDATE dbo.E_IRSALIYE_DETAYLARI SET eir_iptal = 1, eir_lastup_user = @mu, eir_lastup_date = @now
                 WHERE eir_evrakno_seri = @seri AND eir_evrakno_sira = @sira AND eir_evrak_tip = 1 AND eir_iptal = 0;
                UPDATE dbo.APP_IRSALIYE SET durum = N'IPTAL'
                 WHERE seri = @seri AND sira = @sira AND cari_kod = @cari AND durum = N'AKTIF';", conn, tx) { CommandTimeout = 60 };
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
            cmd.Parameters.Add("@cari", SqlDbType.NVarChar, 25).Value = sahip.CariKod;
            cmd.Parameters.Add("@mu", SqlDbType.SmallInt).Value = mikroKulNo;
            await cmd.ExecuteNonQueryAsync();
            await tx.CommitAsync();
        }
        catch
        {
            if (tx.Connection is { State: ConnectionState.Open }) await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Reads the settings twice. The second item of the shortfall is the user message.
    /// </summary>
    private string SeriGerekli() =>
        Ayar.YazmaEksigi(false) is { } eksik ? throw new GecersizIrsaliyeException(eksik.Item2) : Ayar.Seri!;

    /// <summary>
    /// İstek kuralları: ayar tamam, cari ve en az bir kalem var, stok kodu dolu, miktar pozitif, depo
    /// izinli depolardan (boşsa ilki). Kalemler kırpılmış stok koduyla döner.
    /// </summary>
    internal (IrsaliyeOptions Ayar, int Depo, List<IrsaliyeOlusturSatir> Satirlar) Dogrula(IrsaliyeOlusturRequest req)
        => Dogrula(Ayar, req);

    internal static (IrsaliyeOptions Ayar, int Depo, List<IrsaliyeOlusturSatir> Satirlar) Dogrula(IrsaliyeOptions ayar, IrsaliyeOlusturRequest req)
    {
        if (ayar.YazmaEksigi(true) is { } eksik) throw new GecersizIrsaliyeException(eksik.Item2);
        if (string.IsNullOrWhiteSpace(req.CariKod)) throw new GecersizIrsaliyeException("Cari seçilmeli.");
        if (req.Satirlar is null || req.Satirlar.Count == 0) throw new GecersizIrsaliyeException("İrsaliye en az bir kalem içermeli.");
        // `with` copies each line, so the request's own lines stay untouched. A null stock code
        // becomes empty and is rejected below.
        var satirlar = req.Satirlar.Select(s => s with { StokKodu = (s.StokKodu ?? "").Trim() }).ToList();
        if (satirlar.Any(s => s.StokKodu.Length == 0)) throw new GecersizIrsaliyeException("Stok kodu boş olamaz.");
        if (satirlar.Any(s => s.Miktar <= 0)) throw new GecersizIrsaliyeException("Miktar 0'dan büyük olmalı.");
        // Without a depot in the request the first allowed depot is used.
        var depo = req.DepoNo ?? ayar.Depolar[0];
        if (!ayar.Depolar.Contains(depo)) throw new GecersizIrsaliyeException(ayar.DepoHatasi());
        return (ayar, depo, satirlar);
    }

    /// <summary>
    /// Düzenleme/iptal kapıları: irsaliye var, kapsamda, faturalanmamış, kilitsiz ve e-İrsaliyesi
    /// gönderilmemiş.
    /// </summary>
    private static async Task<IrsaliyeSahiplikDto> DegistirilebilirAsync(SqlConnection conn, SqlTransaction tx, string seri, int sira,
        bool tamErisim, string? temsilciKodlari)
    {
        var sahip = await SahiplikOkuAsync(conn, tx, seri, sira) ?? throw new GecersizIrsaliyeException("İrsaliye bulunamadı.");
        // With full access the scope check is skipped. Otherwise the codes are split on commas,
        // trimmed and compared to the document's salesperson with Turkish accent- and
        // case-insensitive collation.
        if (!tamErisim && !(temsilciKodlari ?? "").Split(',').Select(k => k.Trim()).Contains(sahip.SaticiKodu, DbCollation.TurkishCiAi))
            throw new YetkiYokException("Bu irsaliye sizin kapsamınızda değil.");
        // UPDLOCK on the live lines holds until commit, so a concurrent edit or cancel of the same
        // document waits here. gonderildi is 1 if any non-cancelled detail row was sent.
        await using var cmd = new SqlCommand($@"
            SELECT MAX(CASE WHEN s.sth_fat_uid <> '{BosGuid}' THEN 1 ELSE 0 END) AS faturali,
                   MAX(CASE WHEN ISNULL(s.sth_kilitli, 0) <> 0 THEN 1 ELSE 0 END) AS kilitli,
                   (SELECT MAX(CAST(ISNULL(e.eir_gonderildi_fl, 0) AS int)) FROM dbo.E_IRSALIYE_DETAYLARI e
                     WHERE e.eir_evrakno_seri = @seri AND e.eir_evrakno_sira = @sira AND e.eir_evrak_tip = 1 AND e.eir_iptal = 0) AS gonderildi
              FROM dbo.STOK_HAREKETLERI s WITH (UPDLOCK)
             WHERE {IrsaliyeKosul("s")} AND s.sth_evrakno_seri = @seri AND s.sth_evrakno_sira = @sira", conn, tx) { CommandTimeout = 30 };
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
        cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
        await using var r = await cmd.ExecuteReaderAsync();
        // An aggregate without GROUP BY always returns one row, so the read always succeeds.
        await r.ReadAsync();
        if (r.GetInt32OrZero("faturali") == 1) throw new GecersizIrsaliyeException("İrsaliye faturalanmış; değiştirilemez.");
        if (r.GetInt32OrZero("kilitli") == 1) throw new GecersizIrsaliyeException("İrsaliye Mikro'da kilitli; değiştirilemez.");
        if (r.GetInt32OrZero("gonderildi") == 1) throw new GecersizIrsaliyeException("e-İrsaliyesi gönderilmiş; değiştirilemez.");
        return sahip;
    }

    /// <summary>Stok hareketi satırının kolonları ve değer şablonları ({i} satır sırası).</summary>
    private static readonly (string Kolon, string Deger)[] SatirKolonlari =
    {
        ("sth_Guid", "NEWID()"), ("sth_DBCno", "0"), ("sth_SpecRECno", "0"), ("sth_iptal", "0"),
        ("sth_fileid", "@fileid"), ("sth_hidden", "0"), ("sth_kilitli", "0"), ("sth_degisti", "0"), ("sth_checksum", "0"),
        ("sth_create_user", "@mu"), ("sth_create_date", "@now"), ("sth_lastup_user", "@mu"), ("sth_lastup_date", "@now"),
        ("sth_special1", "N''"), ("sth_special2", "N''"), ("sth_special3", "N''"),
        ("sth_MainProgramNo", "21"), ("sth_VersionNo", $"N'{FaturaFisRepository.MikroSurumu}'"), ("sth_MenuNo", $"N'{IrsaliyeMenuNo}'"),
        ("sth_MikroSpecial1", "N''"), ("sth_MikroSpecial2", "N''"), ("sth_MikroSpecial3", "N''"),
        ("sth_firmano", "0"), ("sth_subeno", "0"), ("sth_tarih", "@gun"), ("sth_tip", "1"), ("sth_cins", "0"),
        ("sth_normal_iade", "0"), ("sth_evraktip", "1"), ("sth_evrakno_seri", "@seri"), ("sth_evrakno_sira", "@sira"),
        ("sth_satirno", "@satirno{i}"), ("sth_belge_no", "N''"), ("sth_belge_tarih", "@gun"), ("sth_stok_kod", "@stok{i}"),
        ("sth_cari_cinsi", "0"), ("sth_cari_kodu", "@cari"), ("sth_plasiyer_kodu", "@satici"),
        ("sth_har_doviz_cinsi", "0"), ("sth_har_doviz_kuru", "1"), ("sth_miktar", "@miktar{i}"), ("sth_miktar2", "@miktar{i}"),
        ("sth_birim_pntr", "1"), ("sth_birimfiyat", "0"), ("sth_tutar", "0"),
        ("sth_iskonto1", "0"), ("sth_iskonto2", "0"), ("sth_iskonto3", "0"), ("sth_iskonto4", "0"), ("sth_iskonto5", "0"), ("sth_iskonto6", "0"),
        ("sth_masraf1", "0"), ("sth_masraf2", "0"), ("sth_masraf3", "0"), ("sth_masraf4", "0"),
        ("sth_vergi_pntr", "ISNULL((SELECT TOP 1 sto_toptan_vergi FROM dbo.STOKLAR WHERE sto_kod = @stok{i}), 0)"),
        ("sth_vergi", "0"), ("sth_masraf_vergi", "0"), ("sth_vergisiz_fl", "0"),
        ("sth_aciklama", "@ack{i}"), ("sth_sip_uid", $"'{BosGuid}'"), ("sth_fat_uid", $"'{BosGuid}'"),
        ("sth_giris_depo_no", "@depo"), ("sth_cikis_depo_no", "@depo"), ("sth_malkbl_sevk_tarihi", "@gun"),
        ("sth_cari_srm_merkezi", "@srm"), ("sth_stok_srm_merkezi", "N''"), ("sth_proje_kodu", "N''"),
        ("sth_matbu_fl", "0"), ("sth_fiyat_liste_no", "0"),
    };

    /// <summary>Satırları (bas'tan en çok 100) yazan komut; gun belgenin tarihi, simdi yazma anı.</summary>
    public static SqlCommand SatirKomutu(int bas, string seri, int sira, DateTime simdi, DateTime gun,
        IrsaliyeOlusturRequest req, int depo, string satici, List<IrsaliyeOlusturSatir> satirlar, short mikroKulNo)
    {
        var kolonlar = string.Join(", ", SatirKolonlari.Select(k => k.Kolon));
        var sb = new StringBuilder("SET XACT_ABORT ON; SET NOCOUNT ON;\n");
        // @fileid is copied from any existing row, with 16 used only when the table is empty.
        sb.AppendLine("DECLARE @fileid smallint = ISNULL((SELECT TOP 1 sth_fileid FROM dbo.STOK_HAREKETLERI), 16);");
        var cmd = new SqlCommand { CommandTimeout = 60 };
        for (int i = bas; i < Math.Min(bas + 100, satirlar.Count); i++)
        {
            // A missing stock code stops the batch with error 51000; XACT_ABORT then aborts the
            // whole transaction. Each DECLARE needs its own @yok{i} name because a name may be
            // declared only once per batch.
            sb.AppendLine($@"IF NOT EXISTS (SELECT 1 FROM dbo.STOKLAR WHERE sto_kod = @stok{i})
            BEGIN
                DECLARE @yok{i} nvarchar(100) = N'Stok bulunamadı: ' + @stok{i};
                THROW 51000, @yok{i}, 1;
            END");
            // Templates containing {i} become that line's parameter names; literal values such as
            // NEWID() are evaluated per row.
            sb.AppendLine($"INSERT INTO dbo.STOK_HAREKETLERI ({kolonlar}) SELECT {string.Join(", ", SatirKolonlari.Select(k => k.Deger.Replace("{i}", i.ToString())))};");
            // sth_satirno is the line's absolute 0-based index across all batches, so the second
            // batch starts at 100, not 0.
            cmd.Parameters.Add($"@satirno{i}", SqlDbType.Int).Value = i;
            cmd.Parameters.Add($"@stok{i}", SqlDbType.NVarChar, 25).Value = satirlar[i].StokKodu;
            cmd.Parameters.Add(new SqlParameter($"@miktar{i}", SqlDbType.Decimal) { Precision = 28, Scale = 6, Value = satirlar[i].Miktar });
            // The line's own note wins over the document note and is cut to 50 characters.
            cmd.Parameters.Add($"@ack{i}", SqlDbType.NVarChar, 50).Value = Kirp(satirlar[i].Aciklama ?? req.Aciklama, 50);
        }
        cmd.CommandText = sb.ToString();
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
        cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
        cmd.Parameters.Add("@now", SqlDbType.DateTime).Value = simdi;
        cmd.Parameters.Add("@gun", SqlDbType.DateTime).Value = gun;
        cmd.Parameters.Add("@cari", SqlDbType.NVarChar, 25).Value = req.CariKod.Trim();
        cmd.Parameters.Add("@satici", SqlDbType.NVarChar, 25).Value = satici;
        // A null cost centre is written as empty text.
        cmd.Parameters.Add("@srm", SqlDbType.NVarChar, 25).Value = Kirp(req.SrmrkKodu?.Trim(), 25);
        cmd.Parameters.Add("@depo", SqlDbType.Int).Value = depo;
        cmd.Parameters.Add("@mu", SqlDbType.SmallInt).Value = mikroKulNo;
        return cmd;
    }

    private static async Task SatirlariYazAsync(SqlConnection conn, SqlTransaction tx, string seri, int sira, DateTime simdi, DateTime gun,
        IrsaliyeOlusturRequest req, int depo, string satici, List<IrsaliyeOlusturSatir> satirlar, short mikroKulNo)
    {
        // Lines go in commands of at most 100, each adding four parameters per line. For 250 lines
        // this runs 0–99, 100–199 and 200–249, all in the same transaction.
        for (int bas = 0; bas < satirlar.Count; bas += 100)
        {
            await using var cmd = SatirKomutu(bas, seri, sira, simdi, gun, req, depo, satici, satirlar, mikroKulNo);
            cmd.Connection = conn;
            cmd.Transaction = tx;
            try
            {
                await cmd.ExecuteNonQueryAsync();
            }
            catch (SqlException ex) when (ex.Number == 51000)
            {
                throw new GecersizIrsaliyeException(ex.Message);
            }
        }
    }

    /// <summary>e-İrsaliye detayı: taşıyıcı (ayar açıksa alıcı cari) ve araç plakası.</summary>
    private static async Task EIrsaliyeYazAsync(SqlConnection conn, SqlTransaction tx, string seri, int sira, DateTime simdi,
        IrsaliyeOlusturRequest req, bool tasiyiciAliciCari, short mikroKulNo)
    {
        // eir_fileid is copied from any existing row, or 0 when the table is empty.
        await using var cmd = new SqlCommand($@"
            INSERT INTO dbo.E_IRSALIYE_DETAYLARI
                (eir_Guid, eir_DBCno, eir_SpecRECno, eir_iptal, eir_fileid, eir_hidden, eir_kilitli, eir_degisti, eir_checksum,
                 eir_create_user, eir_create_date, eir_lastup_user, eir_lastup_date, eir_special1, eir_special2, eir_special3,
                 eir_MainProgramNo, eir_VersionNo, eir_MenuNo, eir_MikroSpecial1, eir_MikroSpecial2, eir_MikroSpecial3,
                 eir_evrak_tip, eir_evrakno_seri, eir_evrakno_sira, eir_tip, eir_normal_iade, eir_stok_konsinye,
                 eir_tipi, eir_gonderildi_fl, eir_tasiyici_firma_kodu, eir_tasiyici_arac_plaka, eir_matbu_tarih)
            SELECT NEWID(), 0, 0, 0, ISNULL((SELECT TOP 1 eir_fileid FROM dbo.E_IRSALIYE_DETAYLARI), 0), 0, 0, 0, 0,
                 @mu, @now, @mu, @now, N'', N'', N'',
                 21, N'{FaturaFisRepository.MikroSurumu}', N'{IrsaliyeMenuNo}', N'', N'', N'',
                 1, @seri, @sira, 1, 0, 0,
                 0, 0, @tasiyici, @plaka, @now;", conn, tx) { CommandTimeout = 60 };
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
        cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
        cmd.Parameters.Add("@now", SqlDbType.DateTime).Value = simdi;
        cmd.Parameters.Add("@mu", SqlDbType.SmallInt).Value = mikroKulNo;
        // The carrier is the receiving cari only when the setting is on; otherwise empty.
        cmd.Parameters.Add("@tasiyici", SqlDbType.NVarChar, 25).Value = tasiyiciAliciCari ? req.CariKod.Trim() : "";
        cmd.Parameters.Add("@plaka", SqlDbType.NVarChar, 20).Value = Kirp(req.AracPlaka?.Trim(), 20);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Null gives empty text; for example "ABCDEFG" with limit 5 gives "ABCDE".
    /// </summary>
    private static string Kirp(string? metin, int azami) =>
        metin is null ? "" : metin.Length > azami ? metin[..azami] : metin;
}
