using System.Data;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Yeni stok kartı açma. Kart, seçilen muhasebe grubundaki en yeni aktif kart şablon alınarak
/// sunucu tarafında tüm sütunlarıyla kopyalanır; kimlik, yaratıcı/tarih, kod/ad/birim, vergi ve
/// muhasebe kodları değişir. Her açma APP_STOK_ACMA_LOG'a yazılır; istek kimliği detay JSON'unda
/// durur: aynı istek ikinci kez kart açmaz, eşzamanlı ikinci deneme uygulama kilidinde reddedilir.
/// </summary>
public class StokAcmaRepository : IStokAcmaRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public StokAcmaRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Grup kartının hesap kodu sütunları, StokMuhasebeGrubu'nun sırasıyla; kartta karşılığı
    /// KartKolonlari'nda aynı sıradadır. Son ikisi her sürümde bulunmayabilir, yoksa boş sayılır.
    /// </summary>
    private static readonly string[] GrupKolonlari =
    [
        "stmuh_muh_kod", "stmuh_iade_muh_kod", "stmuh_YurtIciSatMuhK", "stmuh_SatIadeMuhKod",
        "stmuh_SatIskMuhKod", "stmuh_Al_IskMKod", "stmuh_SatMalMuhKod", "stmuh_YurtDisiSatMuh",
        "stmuh_ilavemasmuhkod", "stmuh_yatirimtesmuhkod", "stmuh_depsatmuhkod", "stmuh_depsatmalmuhkod",
        "stmuh_bagortsatmuhkod", "stmuh_bagortsatIadmuhkod", "stmuh_bagortsatIskmuhkod",
        "stmuh_satfiyfarksmuhkod", "stmuh_yurtdisisatmalmuhkod", "stmuh_bagortsatmalmuhkod",
        "stmuh_sifirbedsatmalmuhkod", "stmuh_ihrackayitlisatismuhkod", "stmuh_ihrackayitlisatismaliyetimuhkod",
    ];

    private static readonly string[] KartKolonlari =
    [
        "sto_muh_kod", "sto_muh_Iade_kod", "sto_muh_sat_muh_kod", "sto_muh_satIadmuhkod",
        "sto_muh_sat_isk_kod", "sto_muh_aIiskmuhkod", "sto_muh_satmalmuhkod", "sto_yurtdisi_satmuhk",
        "sto_ilavemasmuhkod", "sto_yatirimtesmuhkod", "sto_depsatmuhkod", "sto_depsatmalmuhkod",
        "sto_bagortsatmuhkod", "sto_bagortsatIadmuhkod", "sto_bagortsatIskmuhkod",
        "sto_satfiyfarkmuhkod", "sto_yurtdisisatmalmuhkod", "sto_bagortsatmalmuhkod",
        "sto_sifirbedsatmalmuhkod", "sto_ihrackayitlisatismuhkod", "sto_ihrackayitlisatismaliyetimuhkod",
    ];

    public async Task<IReadOnlyDictionary<string, StokMuhasebeGrubu>> MuhasebeGruplariAsync(
        IReadOnlyCollection<string> kodlar, CancellationToken ct = default)
    {
        var sonuc = new Dictionary<string, StokMuhasebeGrubu>(DbCollation.Comparer);
        // Blank codes are dropped and the rest trimmed and deduplicated, so an input with only
        // blanks returns an empty dictionary without opening a connection.
        var liste = kodlar.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim())
            .Distinct(DbCollation.Comparer).ToList();
        if (liste.Count == 0) return sonuc;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Each code gets its own parameter (@k0, @k1, ...), and values never enter the SQL text.
        // SQL Server allows at most 2100 parameters in one command.
        var paramlar = liste.Select((_, i) => "@k" + i).ToList();
        // SELECT *: sürüme göre bulunmayan hesap sütunları okunurken boş sayılır.
        await using var cmd = new SqlCommand(
            "SELECT * FROM dbo.STOK_MUHASEBE_GRUPLARI WHERE stmuh_iptal = 0 AND stmuh_kod IN ("
            + string.Join(",", paramlar) + ")", conn);
        for (var i = 0; i < liste.Count; i++)
            cmd.Parameters.AddWithValue(paramlar[i], liste[i]);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Column names come from the reader and are matched without regard to case. A column
        // missing in this schema then reads as empty instead of throwing.
        var sutunlar = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string Oku(string kolon) =>
            sutunlar.Contains(kolon) && r[kolon] is not DBNull ? r[kolon].ToString()!.Trim() : string.Empty;

        while (await r.ReadAsync(ct))
        {
            // m[i] follows GrupKolonlari[i]. The property order below, KartKolonlari and the
            // muhKodlari array in StokAcAsync must keep the same 21 positions.
            var m = GrupKolonlari.Select(Oku).ToArray();
            var grup = new StokMuhasebeGrubu
            {
                Kod = Oku("stmuh_kod"),
                Ad = Oku("stmuh_ismi"),
                MuhKod = m[0], IadeMuhKod = m[1], YurtIciSatMuhKod = m[2], SatIadeMuhKod = m[3],
                SatIskMuhKod = m[4], DalrezaIskMuhKod = m[5], SatMalMuhKod = m[6], YurtDisiSatMuhKod = m[7],
                IlaveMasMuhKod = m[8], YatirimTesMuhKod = m[9], DepSatMuhKod = m[10], DepSatMalMuhKod = m[11],
                BagOrtSatMuhKod = m[12], BagOrtSatIadeMuhKod = m[13], BagOrtSatIskMuhKod = m[14],
                SatFiyFarkMuhKod = m[15], YurtDisiSatMalMuhKod = m[16], BagOrtSatMalMuhKod = m[17],
                SifirBedSatMalMuhKod = m[18], IhracKayitliSatMuhKod = m[19], IhracKayitliSatMalMuhKod = m[20],
            };
            // Under DbCollation.Comparer, a later row with an equal code overwrites the earlier
            // one.
            sonuc[grup.Kod] = grup;
        }
        return sonuc;
    }

    public async Task<StokKatalogProfili> KatalogProfiliAsync(CancellationToken ct = default)
    {
        // Üç sonuç kümesi sırayla: aktif kart sayısı, birim kullanımı, vergi işaretçisi + muhasebe grubu kullanımı.
        const string sql = """
            SELECT COUNT(*) FROM dbo.STOKLAR WHERE sto_pasif_fl = 0;

            SELECT LTRIM(RTRIM(sto_birim1_ad)), COUNT(*)
            FROM dbo.STOKLAR
            WHERE sto_pasif_fl = 0 AND LTRIM(RTRIM(ISNULL(sto_birim1_ad, N''))) <> N''
            GROUP BY LTRIM(RTRIM(sto_birim1_ad));

            SELECT sto_toptan_vergi, LTRIM(RTRIM(sto_muhgrup_kodu)), COUNT(*)
            FROM dbo.STOKLAR
            WHERE sto_pasif_fl = 0 AND LTRIM(RTRIM(ISNULL(sto_muhgrup_kodu, N''))) <> N''
            GROUP BY sto_toptan_vergi, LTRIM(RTRIM(sto_muhgrup_kodu));
            """;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(sql, conn);
        await using var r = await cmd.ExecuteReaderAsync(ct);

        var aktif = await r.ReadAsync(ct) ? Convert.ToInt32(r[0]) : 0;

        var birimler = new List<StokBirimKullanimi>();
        // The result sets are read in the order the batch produces them, so NextResultAsync must
        // come before each following set.
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct))
            birimler.Add(new StokBirimKullanimi(r.GetString(0), Convert.ToInt32(r[1])));

        var vergiGruplari = new List<StokVergiGrupKullanimi>();
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct))
            vergiGruplari.Add(new StokVergiGrupKullanimi(Convert.ToByte(r[0]), r.GetString(1), Convert.ToInt32(r[2])));

        return new StokKatalogProfili { Birimler = birimler, VergiGruplari = vergiGruplari, AktifKartSayisi = aktif };
    }

    public async Task<string?> MevcutStokAdiAsync(string kod, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT TOP 1 ISNULL(sto_isim, N'') FROM dbo.STOKLAR WHERE sto_kod = @kod", conn);
        cmd.Parameters.AddWithValue("@kod", kod);
        // ISNULL turns an existing card with a null name into "". A null result therefore only
        // means no card has this code.
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    public async Task<string?> IstekKimligiIleStokKoduAsync(Guid istekKimligi, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // With no transaction this read sees only committed log rows.
        return await IstekleAcilanAsync(conn, null, istekKimligi, ct);
    }

    private static async Task<string?> IstekleAcilanAsync(SqlConnection conn, SqlTransaction? tx, Guid istekKimligi, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(
            "SELECT TOP 1 stok_kod FROM dbo.APP_STOK_ACMA_LOG WHERE JSON_VALUE(detay, N'$.istekKimligi') = @istek", conn, tx);
        cmd.Parameters.AddWithValue("@istek", istekKimligi.ToString());
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    // Şablon kart sunucu tarafında tüm sütunlarıyla kopyalanır; identity ve hesaplanan sütunlar
    // (sto_plu_no gibi) INSERT'e girmez. {hesaplar} kartın muhasebe kodlarını yazan UPDATE'tir;
    // son SELECT yazılan kartı doğrular.
    internal const string YazmaSql = """
        SET NOCOUNT ON;
        DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());      -- Mikro yerel TR (UTC+3)

        SELECT TOP 1 * INTO #s FROM dbo.STOKLAR
        WHERE sto_pasif_fl = 0
        ORDER BY CASE WHEN sto_muhgrup_kodu = @grup THEN 0 ELSE 1 END, sto_create_date DESC;
        IF @@ROWCOUNT = 0
            THROW 50000, N'Şablon alınacak aktif stok kartı yok — stok açılamaz.', 1;

        UPDATE #s SET
            sto_Guid = @guid,
            sto_create_user = @mu, sto_create_date = @now,
            sto_lastup_user = @mu, sto_lastup_date = @now,
            sto_iptal = 0, sto_hidden = 0, sto_kilitli = 0, sto_degisti = 0, sto_checksum = 0, sto_pasif_fl = 0,
            sto_kod = @kod, sto_isim = @isim, sto_kisa_ismi = N'', sto_yabanci_isim = N'', sto_sat_cari_kod = N'',
            sto_birim1_ad = @birim,
            sto_birim2_ad = N'', sto_birim2_katsayi = 0, sto_birim3_ad = N'', sto_birim3_katsayi = 0,
            sto_birim4_ad = N'', sto_birim4_katsayi = 0,
            sto_toptan_vergi = @pntr, sto_perakende_vergi = @pntr,
            sto_kategori_kodu = N'', sto_altgrup_kod = N'', sto_anagrup_kod = N'', sto_uretici_kodu = N'',
            sto_sektor_kodu = N'', sto_reyon_kodu = N'', sto_marka_kodu = N'', sto_model_kodu = N'',
            sto_muhgrup_kodu = @grup;

        {hesaplar}

        DECLARE @cols nvarchar(max);
        SELECT @cols = STRING_AGG(CAST(QUOTENAME(c.name) AS nvarchar(max)), N', ') WITHIN GROUP (ORDER BY c.column_id)
        FROM sys.columns c
        WHERE c.object_id = OBJECT_ID(N'dbo.STOKLAR') AND c.is_computed = 0 AND c.is_identity = 0;

        DECLARE @ins nvarchar(max) = N'INSERT INTO dbo.STOKLAR (' + @cols + N') SELECT ' + @cols + N' FROM #s;';
        EXEC sp_executesql @ins;
        DROP TABLE #s;

        INSERT INTO dbo.APP_STOK_ACMA_LOG (kullanici_id, kullanici_adi, stok_kod, stok_adi, detay)
        VALUES (@kullaniciId, @kullaniciAdi, @kod, @isim, @detay);

        SELECT COUNT(*) FROM dbo.STOKLAR WHERE sto_Guid = @guid AND sto_kod = @kod;
        """;

    public async Task<string> StokAcAsync(StokAcmaGirdisi girdi, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // One transaction holds the app lock, the duplicate checks, the card insert and the log
        // row. Either all of them persist or none do.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // İstek başına işlem kilidi: aynı istek başka bir bağlantıda işleniyorsa beklemeden reddedilir.
            await using (var kilit = new SqlCommand("sp_getapplock", conn, tx) { CommandType = CommandType.StoredProcedure })
            {
                // The lock name uses the "N" format (32 hex digits, no hyphens). This only has to
                // stay stable across calls. It is separate from the format stored in detay.
                kilit.Parameters.AddWithValue("@Resource", "stok_acma:" + girdi.IstekKimligi.ToString("N"));
                kilit.Parameters.AddWithValue("@LockMode", "Exclusive");
                kilit.Parameters.AddWithValue("@LockOwner", "Transaction");
                kilit.Parameters.AddWithValue("@LockTimeout", 0);
                var donus = kilit.Parameters.Add("@donus", SqlDbType.Int);
                donus.Direction = ParameterDirection.ReturnValue;
                await kilit.ExecuteNonQueryAsync(ct);
                // With LockTimeout 0, sp_getapplock returns a negative code at once when another
                // transaction holds the lock. With the transaction as owner, the lock is released
                // on commit or rollback.
                if ((int)donus.Value < 0)
                    throw new StokAcmaIstegiIsleniyorException(girdi.IstekKimligi);
            }

            // Aynı istek daha önce kart açtıysa o kod döner; ikinci kart açılmaz.
            var onceki = await IstekleAcilanAsync(conn, tx, girdi.IstekKimligi, ct);
            if (onceki is not null)
            {
                // The replay path commits too, so the lock is released and the earlier card's code
                // comes back unchanged.
                await tx.CommitAsync(ct);
                return onceki;
            }

            // UPDLOCK with HOLDLOCK keeps a range lock on this code until commit. A parallel
            // request with a different request id cannot insert the same code between this check
            // and the insert.
            await using (var mevcut = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.STOKLAR WITH (UPDLOCK, HOLDLOCK) WHERE sto_kod = @kod", conn, tx))
            {
                mevcut.Parameters.AddWithValue("@kod", girdi.Kod);
                if (Convert.ToInt32(await mevcut.ExecuteScalarAsync(ct)) > 0)
                    throw new StokKoduKullanimdaException();
            }

            // Sürümde bulunmayan kart hesap sütunları (ör. ihraç kayıtlı) yazılmaz.
            var kartSutunlari = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var sutun = new SqlCommand(
                "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.STOKLAR')", conn, tx))
            await using (var sr = await sutun.ExecuteReaderAsync(ct))
                while (await sr.ReadAsync(ct))
                    kartSutunlari.Add(sr.GetString(0));

            var g = girdi.Grup;
            string[] muhKodlari =
            [
                g.MuhKod, g.IadeMuhKod, g.YurtIciSatMuhKod, g.SatIadeMuhKod, g.SatIskMuhKod, g.DalrezaIskMuhKod,
                g.SatMalMuhKod, g.YurtDisiSatMuhKod, g.IlaveMasMuhKod, g.YatirimTesMuhKod, g.DepSatMuhKod,
                g.DepSatMalMuhKod, g.BagOrtSatMuhKod, g.BagOrtSatIadeMuhKod, g.BagOrtSatIskMuhKod,
                g.SatFiyFarkMuhKod, g.YurtDisiSatMalMuhKod, g.BagOrtSatMalMuhKod, g.SifirBedSatMalMuhKod,
                g.IhracKayitliSatMuhKod, g.IhracKayitliSatMalMuhKod,
            ];
            // Only columns that exist in STOKLAR get an assignment, but parameters are still added
            // for all 21 indexes. Each @m{i} stays tied to KartKolonlari[i].
            var atamalar = Enumerable.Range(0, KartKolonlari.Length)
                .Where(i => kartSutunlari.Contains(KartKolonlari[i]))
                .Select(i => $"{KartKolonlari[i]} = @m{i}")
                .ToList();
            // When no listed column exists, {hesaplar} becomes empty and the card keeps the
            // template's accounting codes.
            var hesaplar = atamalar.Count == 0 ? string.Empty : "UPDATE #s SET " + string.Join(", ", atamalar) + ";";

            var guid = Guid.NewGuid();
            // istekKimligi is stored with Guid.ToString(), the same text that IstekleAcilanAsync
            // compares through JSON_VALUE. A different format here would stop replays from being
            // recognised.
            var detay = System.Text.Json.JsonSerializer.Serialize(new
            {
                istekKimligi = girdi.IstekKimligi.ToString(),
                stokGuid = guid,
                birim = girdi.BirimAdi,
                kdvOrani = girdi.KdvOrani,
                vergiPntr = girdi.VergiPntr,
                muhGrupKodu = g.Kod,
                mikroKullaniciNo = girdi.MikroKullaniciNo,
                uyarilar = girdi.Uyarilar,
            });

            // Only column names from the fixed KartKolonlari list are spliced into the SQL text;
            // every value travels as a parameter.
            await using var cmd = new SqlCommand(YazmaSql.Replace("{hesaplar}", hesaplar), conn, tx) { CommandTimeout = 60 };
            cmd.Parameters.Add("@guid", SqlDbType.UniqueIdentifier).Value = guid;
            cmd.Parameters.AddWithValue("@mu", girdi.MikroKullaniciNo);
            cmd.Parameters.AddWithValue("@kod", girdi.Kod);
            cmd.Parameters.AddWithValue("@isim", girdi.Isim);
            cmd.Parameters.AddWithValue("@birim", girdi.BirimAdi);
            cmd.Parameters.AddWithValue("@pntr", girdi.VergiPntr);
            cmd.Parameters.AddWithValue("@grup", g.Kod);
            for (var i = 0; i < muhKodlari.Length; i++)
                cmd.Parameters.AddWithValue($"@m{i}", muhKodlari[i] ?? string.Empty);
            cmd.Parameters.AddWithValue("@kullaniciId", girdi.KullaniciId);
            cmd.Parameters.AddWithValue("@kullaniciAdi", girdi.KullaniciAdi);
            cmd.Parameters.AddWithValue("@detay", detay);

            // The scalar is the script's final SELECT. Anything other than exactly one row with
            // this guid and code ends in rollback.
            if (Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) != 1)
                throw new InvalidOperationException("Stok kartı yazılamadı (kart doğrulaması tutmadı); işlem geri alındı.");

            await tx.CommitAsync(ct);
            return girdi.Kod;
        }
        catch
        {
            // Rollback runs with CancellationToken.None so a cancelled request still rolls back. A
            // rollback failure is swallowed so the original exception is the one rethrown.
            try { await tx.RollbackAsync(CancellationToken.None); } catch { /* asıl hata önemli */ }
            throw;
        }
    }
}
