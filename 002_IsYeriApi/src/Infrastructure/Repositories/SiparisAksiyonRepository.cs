// Infrastructure/Repositories/SiparisAksiyonRepository.cs
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.SiparisAksiyon;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Runs bulk actions on order lines in dbo.SIPARISLER (approve, undo approval, close, reopen,
/// portal close and partial close) and lists the audit rows they write. Bulk actions first map
/// Uid-bearing references to the line's current coordinates through UidleriCozAsync, dropping any
/// that don't resolve, and then do all their work in one transaction per call. Approve, undo, close
/// and reopen run in chunks of MaxSatirPerKomut; each chunk updates lines, captures their prior
/// values via OUTPUT into a table variable and logs one row per changed line. Partial close is a
/// batch that opens and ends its own transaction and either closes one line or splits it.
/// GetAuditAsync joins recent log rows to live order, stock and account data.
/// </summary>
public class SiparisAksiyonRepository : ISiparisAksiyonRepository
{
    /// <summary>
    /// Every public method opens its own connection from this factory and disposes it before
    /// returning, so the repository keeps no connection state between calls.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Upper bound on references per SQL command. Each reference adds three parameters, so a full
    /// chunk uses 1,800 row parameters plus a few fixed and representative-code parameters. That
    /// keeps it under SQL Server's limit of 2,100 parameters per request. Raising the value without
    /// cutting per-row parameters would make large selections fail.
    /// </summary>
    private const int MaxSatirPerKomut = 600;

    // Kayan nokta karşılaştırma tamponu. Yalnız "bu satırın açığı sıfır mı / istenen miktar
    // açığın tamamı mı" diye baktığımız yerde (açık satırında sıfır miktar bırakmamak için)
    // kullanılır.
    private const double KismiKapatEpsilon = 0.000001;

    public SiparisAksiyonRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Seçilen sipariş satırlarını onaylar:
    /// sip_OnaylayanKulNo = onaylayan Mikro kullanıcı no, sip_cagrilabilir_fl = 1.
    ///
    /// Koşullar:
    ///   - sip_iptal = 0
    ///   - sip_OnaylayanKulNo = 0  (zaten onaylılar dokunulmaz)
    ///   - temsilci kodu verilmişse sip_satici_kod IN (...)
    /// </summary>
    public Task<int> OnaylaAsync(
        IReadOnlyList<SiparisSatirReferans> satirlar,
        string? temsilciKodu,
        int kullaniciId,
        string? kullaniciAdi,
        short mikroKullaniciNo)
        => ExecuteUpdateAsync(
            setClause: "sip_OnaylayanKulNo = @mikroKulNo, sip_cagrilabilir_fl = 1",
            oncesiKosulu: "s.sip_OnaylayanKulNo = 0",
            aksiyonAdi: "onayla",
            satirlar: satirlar,
            temsilciKodu: temsilciKodu,
            kullaniciId: kullaniciId,
            kullaniciAdi: kullaniciAdi,
            mikroKullaniciNo: mikroKullaniciNo);

    /// <summary>
    /// Seçilen satırların onayını geri alır:
    /// sip_OnaylayanKulNo = 0 + sip_cagrilabilir_fl = 0.
    ///
    /// Teslimat görmüş satırı olan evraklar bütünüyle atlanır; kaç evrakın atlandığı
    /// sonuçta döner. Kim yaptı bilgisi audit tablosunda (APP_SIPARIS_AKSIYON_LOG) tutulur.
    /// </summary>
    public async Task<GeriCevirResult> GeriCevirAsync(
        IReadOnlyList<SiparisSatirReferans> satirlar,
        string? temsilciKodu,
        int kullaniciId,
        string? kullaniciAdi)
    {
        // An empty selection returns zero counts before any connection or transaction is opened.
        if (satirlar.Count == 0)
            return new GeriCevirResult(EtkilenenSatir: 0, EngelliEvrak: 0);

        // Parsed once and shared by every chunk. An empty list means no representative condition
        // is appended to the UPDATE.
        var kodlar = TemsilciKodlari(temsilciKodu);

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // Uid resolution and every chunk share this connection and transaction. Either the undo
        // updates and log rows of all chunks commit together, or none of them do.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            // Uid taşıyan referansları fiziksel satıra çöz; çözülemeyenler düşer.
            satirlar = await UidleriCozAsync(conn, tx, satirlar);
            // All references carried Uids and none matched a live line. The empty transaction is
            // committed and zero counts are returned without running the undo SQL.
            if (satirlar.Count == 0)
            {
                await tx.CommitAsync();
                return new GeriCevirResult(EtkilenenSatir: 0, EngelliEvrak: 0);
            }

            int toplamEtkilenen = 0;
            // Tekrarsız (seri, sıra) — aynı belgenin satırları 600'lük komutlara bölündüğünde
            // HashSet olmazsa sayı chunk sayısı katını bulurdu.
            var engelliEvraklar = new HashSet<(string Seri, int Sira)>();

            // 600 limitli chunk
            foreach (var chunk in satirlar.Chunk(MaxSatirPerKomut))
            {
                // Each chunk returns its changed-line count and the documents it skipped. Counts
                // are summed, and the skipped (seri, sira) pairs are merged into the set, so the
                // same blocked document reported by two chunks adds one to the total.
                var (etkilenen, engelliler) = await GeriCevirChunkAsync(conn, tx, chunk, kodlar, kullaniciId, kullaniciAdi);
                toplamEtkilenen += etkilenen;
                foreach (var e in engelliler)
                    engelliEvraklar.Add(e);
            }

            // Commit happens only after every chunk has finished, so a caller never sees some
            // chunks undone and others not.
            await tx.CommitAsync();
            // EngelliEvrak counts distinct documents, not lines. A document whose selected lines
            // were all skipped counts as one, whatever number of its lines were selected.
            return new GeriCevirResult(toplamEtkilenen, engelliEvraklar.Count);
        }
        catch
        {
            // Any failure, in resolution or in any chunk, rolls back the updates and log rows of
            // earlier chunks before the original exception is rethrown.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Tek chunk'lık geri-çevir SQL'i — tek komut: UPDATE + audit INSERT + engelli
    /// evrak seri:sira özeti.
    /// </summary>
    private async Task<(int EtkilenenSatir, List<(string Seri, int Sira)> Engelliler)> GeriCevirChunkAsync(
        SqlConnection conn, SqlTransaction tx,
        IReadOnlyList<SiparisSatirReferans> satirlar,
        List<string> kodlar,
        int kullaniciId,
        string? kullaniciAdi)
    {
        // One VALUES row per reference, with parameters named by position. Three references give
        // (@s_0, @i_0, @n_0), (@s_1, @i_1, @n_1), (@s_2, @i_2, @n_2). The same text is spliced
        // twice into the SQL, into the blocked-document probe and the UPDATE join, and both read
        // the same bound parameters.
        var degerleri = new List<string>(satirlar.Count);
        // Capacity covers three parameters per reference plus the three fixed ones added after the
        // loop. Representative codes may still grow the list.
        var parametreler = new List<SqlParameter>(satirlar.Count * 3 + 3);

        for (int i = 0; i < satirlar.Count; i++)
        {
            degerleri.Add($"(@s_{i}, @i_{i}, @n_{i})");
            // A null seri is bound as DBNull. The equality joins below never match NULL, so such a
            // reference selects no lines in either statement.
            parametreler.Add(new SqlParameter($"@s_{i}", (object?)satirlar[i].Seri ?? DBNull.Value));
            parametreler.Add(new SqlParameter($"@i_{i}", satirlar[i].Sira));
            // Boş satirno → NULL: belgenin tüm satırları
            parametreler.Add(new SqlParameter($"@n_{i}", (object?)satirlar[i].SatirNo ?? DBNull.Value));
        }
        // Fixed action name written into every log row this method produces. GetAuditAsync can
        // filter on this exact value.
        parametreler.Add(new SqlParameter("@aksiyon", "geri-cevir"));
        parametreler.Add(new SqlParameter("@kullaniciId", kullaniciId));
        parametreler.Add(new SqlParameter("@kullaniciAdi", (object?)kullaniciAdi ?? DBNull.Value));

        // The batch first collects documents that have any non-cancelled, non-hidden line with
        // delivered quantity. It then clears approval on matching approved lines outside those
        // documents while capturing old values, and finally logs and reports. The blocked test
        // looks at every line of a document, not only the selected ones. Selecting an undelivered
        // line of a partly delivered document therefore still leaves the whole document unchanged
        // and reports it as blocked.
        var sql = $@"
            -- NOT: PRIMARY KEY (sira, seri) KOYMA — seri nullable, SQL Server nullable kolonu
            -- PK'ye almaz (Msg 8111). Tekrarı zaten SELECT DISTINCT engelliyor; tablo bir
            -- evrak seçimi kadar küçük (≤birkaç satır) olduğundan index'e de gerek yok.
            DECLARE @engelliEvraklar TABLE (
                seri NVARCHAR(20) NULL,
                sira INT NOT NULL
            );

            INSERT INTO @engelliEvraklar (seri, sira)
            SELECT DISTINCT v.seri, v.sira
            FROM (VALUES {string.Join(", ", degerleri)}) AS v(seri, sira, satirNo)
            WHERE EXISTS (
                SELECT 1 FROM dbo.SIPARISLER x
                WHERE x.sip_evrakno_seri = v.seri
                  AND x.sip_evrakno_sira = v.sira
                  AND {SiparisBelgeTipi.KosulFor("x")}
                  AND x.sip_iptal = 0
                  AND x.sip_hidden = 0
                  AND x.sip_teslim_miktar > 0
            );

            DECLARE @degisenler TABLE (
                sip_seri        NVARCHAR(20) NULL,
                sip_sira        INT NOT NULL,
                sip_satirno     INT NOT NULL,
                onceki_onayci   INT NULL,
                onceki_kapat_fl BIT NULL
            );

            UPDATE s
            SET s.sip_OnaylayanKulNo = 0, sip_cagrilabilir_fl = 0
            OUTPUT
                deleted.sip_evrakno_seri,
                deleted.sip_evrakno_sira,
                deleted.sip_satirno,
                deleted.sip_OnaylayanKulNo,
                deleted.sip_kapat_fl
            INTO @degisenler
            FROM dbo.SIPARISLER s
            INNER JOIN (VALUES {string.Join(", ", degerleri)}) AS v(seri, sira, satirNo)
                ON s.sip_evrakno_seri = v.seri
               AND s.sip_evrakno_sira = v.sira
               AND (v.satirNo IS NULL OR s.sip_satirno = v.satirNo)
            WHERE s.sip_iptal = 0
              AND {SiparisBelgeTipi.KosulFor("s")}
              AND s.sip_OnaylayanKulNo > 0
              AND NOT EXISTS (
                    SELECT 1 FROM @engelliEvraklar e
                    WHERE ISNULL(e.seri, '') = ISNULL(s.sip_evrakno_seri, '')
                      AND e.sira = s.sip_evrakno_sira
              )";

        // The representative condition becomes the last WHERE term of the UPDATE only, so it
        // narrows which lines change. The blocked-document probe ignores it, so a document can be
        // reported as blocked even if none of its lines belong to the given representatives.
        if (kodlar.Count > 0)
        {
            // One placeholder per code (@k_0, @k_1, …). Both sides get Turkish_CI_AI collation,
            // which is case- and accent-insensitive, so codes that differ only in letter case or
            // accents compare equal.
            var ktaParam = kodlar.Select((_, i) => $"@k_{i}").ToList();
            sql += $@"
              AND s.sip_satici_kod COLLATE Turkish_CI_AI IN ({string.Join(", ", ktaParam.Select(p => p + " COLLATE Turkish_CI_AI"))})";
            for (int i = 0; i < kodlar.Count; i++)
                parametreler.Add(new SqlParameter($"@k_{i}", kodlar[i]));
        }

        // The semicolon ends the UPDATE, whose WHERE clause may have been extended just above. The
        // log INSERT reads only @degisenler, so exactly one log row is written per line that
        // actually changed.
        sql += $@";

            INSERT INTO dbo.APP_SIPARIS_AKSIYON_LOG
                (kullanici_id, kullanici_adi, aksiyon, sip_seri, sip_sira, sip_satirno,
                 onceki_onayci, onceki_kapat_fl)
            SELECT @kullaniciId, @kullaniciAdi, @aksiyon,
                   sip_seri, sip_sira, sip_satirno,
                   onceki_onayci, onceki_kapat_fl
            FROM @degisenler;

            SELECT COUNT(*) AS etkilenenSatir FROM @degisenler;
            SELECT DISTINCT seri, sira FROM @engelliEvraklar;";

        await using var cmd = new SqlCommand(sql, conn, tx);
        cmd.Parameters.AddRange(parametreler.ToArray());
        // The DECLARE, INSERT and UPDATE statements produce no result sets. The first result set
        // the reader sees is therefore the COUNT, and the second is the list of blocked documents.
        await using var reader = await cmd.ExecuteReaderAsync();

        var readerEtkilen = await reader.ReadAsync();
        // A missing count row is read as zero changed lines.
        int etkilenen = readerEtkilen ? Convert.ToInt32(reader["etkilenenSatir"]) : 0;

        var engelliler = new List<(string Seri, int Sira)>();
        // Moves to the DISTINCT seri/sira list. If that result set is absent, the blocked list
        // stays empty.
        if (await reader.NextResultAsync())
        {
            while (await reader.ReadAsync())
            {
                // A NULL seri becomes an empty string and trailing spaces are trimmed. This lets
                // the caller's HashSet merge the same document across chunks even when the column
                // value comes back padded.
                var seri = reader["seri"] == DBNull.Value ? "" : reader["seri"]!.ToString()!.TrimEnd();
                engelliler.Add((seri, Convert.ToInt32(reader["sira"])));
            }
        }

        return (etkilenen, engelliler);
    }

    /// <summary>
    /// Seçilen satırları kapatır: sip_kapat_fl = 1, onay bilgisi BOZULMAZ.
    /// </summary>
    public Task<int> KapatAsync(
        IReadOnlyList<SiparisSatirReferans> satirlar,
        string? temsilciKodu,
        int kullaniciId,
        string? kullaniciAdi)
        => ExecuteUpdateAsync(
            setClause: "sip_kapat_fl = 1",
            oncesiKosulu: "s.sip_kapat_fl = 0",
            aksiyonAdi: "kapat",
            satirlar: satirlar,
            temsilciKodu: temsilciKodu,
            kullaniciId: kullaniciId,
            kullaniciAdi: kullaniciAdi);

    public Task<int> GeriAcAsync(
        IReadOnlyList<SiparisSatirReferans> satirlar,
        string? temsilciKodu,
        int kullaniciId,
        string? kullaniciAdi)
        => ExecuteUpdateAsync(
            setClause: "sip_kapat_fl = 0",
            oncesiKosulu: "s.sip_kapat_fl = 1",
            aksiyonAdi: "geri-ac",
            satirlar: satirlar,
            temsilciKodu: temsilciKodu,
            kullaniciId: kullaniciId,
            kullaniciAdi: kullaniciAdi);

    /// <summary>
    /// Portal kapatma SQL'i: UPDATE + audit INSERT + kapanan satırların bildirim bağlamı.
    /// Kapsam (müşterinin cari kümesi ve GR merkez süzgeci) sorguya gömülüdür.
    /// </summary>
    private static string PortalKapatSql(int satirSayisi, bool lastupYaz)
    {
        // Produces the same positional placeholder names that PortalKapatAsync binds. satirSayisi
        // must equal the number of parameter triples added there; otherwise a placeholder is left
        // without a value and the command fails.
        var degerler = Enumerable.Range(0, satirSayisi).Select(i => $"(@s_{i}, @i_{i}, @n_{i})");
        // lastupYaz must agree with whether @mikroKulNo and @simdi were bound. When it is true,
        // the SET clause references both, and also stamps the last-update user and time.
        var setClause = lastupYaz
            ? "s.sip_kapat_fl = 1, s.sip_lastup_user = @mikroKulNo, s.sip_lastup_date = @simdi"
            : "s.sip_kapat_fl = 1";

        // Unlike the other actions, this join matches satirNo by equality only, so a reference
        // without a line number matches nothing. A line must be approved, open, not hidden and not
        // fully delivered. For example, sip_miktar 10 with sip_teslim_miktar 4 is closed and
        // reported with acik_miktar 6, while 10 with 10 is skipped. The final SELECT reads only
        // @degisenler, so context rows exist only for lines actually closed.
        return $@"
            DECLARE @degisenler TABLE (
                sip_seri        NVARCHAR(20) NULL,
                sip_sira        INT NOT NULL,
                sip_satirno     INT NOT NULL,
                onceki_onayci   INT NULL,
                onceki_kapat_fl BIT NULL,
                belgeno         NVARCHAR(50)  NULL,
                satici_kod      NVARCHAR(25)  NULL,
                musteri_kod     NVARCHAR(25)  NULL,
                stok_kod        NVARCHAR(25)  NULL,
                acik_miktar     FLOAT NULL
            );

            UPDATE s
            SET {setClause}
            OUTPUT
                deleted.sip_evrakno_seri,
                deleted.sip_evrakno_sira,
                deleted.sip_satirno,
                deleted.sip_OnaylayanKulNo,
                deleted.sip_kapat_fl,
                deleted.sip_belgeno,
                deleted.sip_satici_kod,
                deleted.sip_musteri_kod,
                deleted.sip_stok_kod,
                -- Kapanan satırın AÇIK miktarı: müşteri toplam miktarı değil, sevk edilmeyecek
                -- kalanı iptal ediyor. Kısmen teslim edilmiş satırda ikisi farklıdır ve
                -- bildirimde yanlış rakam görmek plasiyeri yanlış yönlendirir.
                CASE WHEN deleted.sip_miktar - deleted.sip_teslim_miktar > 0
                     THEN deleted.sip_miktar - deleted.sip_teslim_miktar
                     ELSE 0 END
            INTO @degisenler
            FROM dbo.SIPARISLER s
            INNER JOIN (VALUES {string.Join(", ", degerler)}) AS v(seri, sira, satirNo)
                ON s.sip_evrakno_seri = v.seri
               AND s.sip_evrakno_sira = v.sira
               AND s.sip_satirno      = v.satirNo
            WHERE s.sip_iptal = 0
              AND {SiparisBelgeTipi.KosulFor("s")}
              AND s.sip_hidden = 0
              AND s.sip_OnaylayanKulNo > 0
              AND s.sip_kapat_fl = 0
              AND s.sip_teslim_miktar < s.sip_miktar
              -- KAPSAM: satır müşterinin KENDİ cari kümesinde mi. Tek güvenlik kapısı bu;
              -- referans istemciden geliyor ve hiçbir yetki taşımıyor.
              AND s.sip_musteri_kod IN (

        SELECT mck.cari_kod
        FROM dbo.CARI_HESAPLAR mck
        CROSS JOIN (
            SELECT TOP 1
                   LTRIM(RTRIM(ISNULL(kc.cari_vdaire_no, N''))) AS vno,
                   kc.cari_kod                                  AS bagli_kod,
                   LTRIM(RTRIM(ISNULL(k.srmrk_kodu, N'')))      AS srmrk
            FROM dbo.APP_KULLANICILAR k
            INNER JOIN dbo.CARI_HESAPLAR kc ON kc.cari_kod = k.cari_kod
            WHERE k.id = @kullaniciId
              AND k.aktif = 1
              AND k.rol = N'musteri'
              AND k.cari_kod IS NOT NULL
              AND kc.cari_iptal = 0
              AND kc.cari_hidden = 0
        ) mkb
        WHERE mck.cari_iptal = 0
          AND mck.cari_hidden = 0
          AND (
                -- (A) GR HESABI: yalnız bağlı cari. Vergi no ve ek-vergi-no dalları BİLİNÇLİ
                --     olarak kapalı — GR carilerinin hepsi aynı firmanın (SYTAREX PA) kopyası ve
                --     aynı vergi numarasını taşıyor; dal açık kalsaydı küme tüm GR'yi kapsardı.
                (mkb.srmrk <> N'' AND mck.cari_kod = mkb.bagli_kod)

                -- (B) NORMAL HESAP: GR carileri DIŞLANIR (kural değişmedi) + mevcut üç dal.
             OR (
                  mkb.srmrk = N''
                  AND mck.cari_kod NOT LIKE '120.20.0001%'
                  AND (
                        mck.cari_kod = mkb.bagli_kod
                     OR (
                          mkb.vno <> N''
                          AND REPLACE(mkb.vno, LEFT(mkb.vno, 1), N'') <> N''
                          AND LTRIM(RTRIM(ISNULL(mck.cari_vdaire_no, N''))) = mkb.vno
                        )
                     OR EXISTS (
                          SELECT 1
                          FROM dbo.APP_KULLANICI_VERGI_NOLARI mkv
                          CROSS APPLY (
                              SELECT LTRIM(RTRIM(ISNULL(mkv.vergi_no, N''))) AS vno
                          ) mkn
                          WHERE mkv.kullanici_id = @kullaniciId
                            AND mkv.aktif = 1
                            AND mkn.vno <> N''
                            AND REPLACE(mkn.vno, LEFT(mkn.vno, 1), N'') <> N''
                            AND LTRIM(RTRIM(ISNULL(mck.cari_vdaire_no, N''))) = mkn.vno
                        )
                  )
                )

                -- (C) SONRADAN EKLENEN GR MERKEZLERİ — hesaba AÇIKÇA bağlanmış (cari, merkez)
                --     çiftlerinin carileri. Kendi cari hesabı olan bir müşteri aynı zamanda GR
                --     kovasından da alışveriş yapıyorsa ikinci bir kullanıcı adı vermek yerine
                --     mevcut hesabına merkez eklenir.
                --
                -- ⚠ KOL (A) VE (B)'NİN DIŞINDA, ÜST SEVİYEDE — üçü de bağımsız:
                --   • (B)'nin içine konsaydı ölü kalırdı: (B) hem `mkb.srmrk = N''` ile GR'ye
                --     bağlı hesapları dışlıyor hem `NOT LIKE '120.20.0001%'` ile GR carisini
                --     zaten kesiyor.
                --   • (A)'nın içine konsaydı yalnız GR'ye bağlı hesaplarda çalışırdı; oysa asıl
                --     kullanım NORMAL cariye bağlı hesaba merkez eklemek.
                --
                -- ⚠ AYRI BİR SELECT'İ BİRLEŞTİREREK YAZILMAZ (küme birleştirme operatörü):
                --   bu sorgunun fail-closed kilidi dış CROSS JOIN'dir (mkb boşsa TÜM sonuç
                --   sıfır satır). Birleştirilen bir dal o şemsiyenin DIŞINA çıkar ve hesap
                --   pasifken bile cari döndürürdü. Kural testle kilitli: sabitin METNİ
                --   aranıyor (MusteriEndpointsIntegrationTests) — bu yüzden buradaki bir
                --   YORUM bile o operatörün adını harfiyle içeremez.
                --
                -- SM eşleşmesi BURADA ARANMAZ ve aranmamalı: bu parça yalnız HANGİ CARİLER
                -- sorusunu cevaplıyor (tek kolon sözleşmesi). Satırları merkeze indiren şey
                -- MusteriSrmrkSuzgeci'dir ve o, kümeyi gömen her sorguya ayrıca ekleniyor.
             OR EXISTS (
                  SELECT 1
                  FROM dbo.APP_KULLANICI_GR_MERKEZLERI mkg
                  WHERE mkg.kullanici_id = @kullaniciId
                    AND mkg.cari_kod = mck.cari_kod
                    AND LTRIM(RTRIM(ISNULL(mkg.srmrk_kodu, N''))) <> N''
                )
          )
              )
              -- GR hesabı: yalnız kendi sorumluluk merkezinin satırları. Normal hesapta etkisiz.
              -- Kümeyi gömen HER sorguya eklenmesi zorunlu (bkz. MusteriSrmrkSuzgeci).
              AND {MusteriSrmrkSuzgeci.Suzgec("s.sip_musteri_kod", "s.sip_cari_sormerk")};

            INSERT INTO dbo.APP_SIPARIS_AKSIYON_LOG
                (kullanici_id, kullanici_adi, aksiyon, sip_seri, sip_sira, sip_satirno,
                 onceki_onayci, onceki_kapat_fl)
            SELECT @kullaniciId, @kullaniciAdi, 'portal-kapat',
                   sip_seri, sip_sira, sip_satirno,
                   onceki_onayci, onceki_kapat_fl
            FROM @degisenler;

            -- Bildirim bağlamı: ad alanları (stok ismi, cari ünvanı) UPDATE'ten sonra, yalnız
            -- kapanan bir avuç satır için çözülür. GR hesabında ünvan kova carinin adını değil
            -- müşterinin kendi merkez adını göstermeli — liste ucuyla aynı ifade kullanılıyor.
            SELECT
                d.sip_seri, d.sip_sira, d.sip_satirno, d.belgeno,
                d.satici_kod, d.musteri_kod,
                {MusteriSrmrkSuzgeci.UnvanIfadesi("c.cari_kod", "c.cari_unvan1")} AS cari_unvan,
                d.stok_kod, sto.sto_isim, d.acik_miktar, sto.sto_birim1_ad
            FROM @degisenler d
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = d.musteri_kod
            LEFT JOIN dbo.STOKLAR sto     ON sto.sto_kod = d.stok_kod;";
    }

    /// <summary>
    /// Müşteri portalından kapatma: yalnız onaylı, kapalı olmayan, açık miktarı kalan ve
    /// müşterinin kendi cari kapsamındaki satırlar kapanır. Mikro kullanıcı no verilmişse
    /// sip_lastup_user / sip_lastup_date de yazılır. Kapanan satırlar bildirim bağlamıyla döner.
    /// </summary>
    public async Task<IReadOnlyList<PortalKapatilanSatir>> PortalKapatAsync(
        IReadOnlyList<SiparisSatirReferans> satirlar,
        int kullaniciId,
        string? kullaniciAdi,
        short mikroKullaniciNo,
        CancellationToken ct = default)
    {
        // An empty selection returns an empty list without touching the database.
        if (satirlar.Count == 0)
            return Array.Empty<PortalKapatilanSatir>();

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The cancellation token flows through opening, transaction start, Uid resolution,
        // execution and every read.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);

        // Resolution runs on the same transaction, so the coordinates it returns are the ones
        // closed in this unit of work.
        satirlar = await UidleriCozAsync(conn, tx, satirlar, ct);
        // Every reference carried a Uid and none resolved. The empty transaction is committed and
        // nothing is returned.
        if (satirlar.Count == 0)
        {
            await tx.CommitAsync(ct);
            return Array.Empty<PortalKapatilanSatir>();
        }

        // Capacity covers three parameters per reference plus the fixed ones: two always, and two
        // more when a user number is given.
        var paramlar = new List<SqlParameter>(satirlar.Count * 3 + 5);
        for (int i = 0; i < satirlar.Count; i++)
        {
            paramlar.Add(new SqlParameter($"@s_{i}", (object?)satirlar[i].Seri ?? DBNull.Value));
            paramlar.Add(new SqlParameter($"@i_{i}", satirlar[i].Sira));
            // Boş satirno → -1: eşleşen satır olmaz (gerçek sip_satirno asla -1)
            paramlar.Add(new SqlParameter($"@n_{i}", satirlar[i].SatirNo ?? -1));
        }
        paramlar.Add(new SqlParameter("@kullaniciId", kullaniciId));
        paramlar.Add(new SqlParameter("@kullaniciAdi", (object?)kullaniciAdi ?? DBNull.Value));
        // Only a positive user number binds @mikroKulNo and @simdi. The same test is passed to
        // PortalKapatSql so the SET clause mentions them exactly when they are bound. Zero leaves
        // the last-update columns as they were.
        if (mikroKullaniciNo > 0)
        {
            paramlar.Add(new SqlParameter("@mikroKulNo", mikroKullaniciNo));
            // The timestamp comes from the application server's local clock at the moment the
            // parameters are built.
            paramlar.Add(new SqlParameter("@simdi", DateTime.Now));
        }

        // The SQL is generated for the resolved count, which can be smaller than the caller's list
        // after unresolved Uids were dropped.
        var sql = PortalKapatSql(satirlar.Count, mikroKullaniciNo > 0);

        try
        {
            using var cmd = new SqlCommand(sql, conn, tx);
            cmd.Parameters.AddRange(paramlar.ToArray());
            var sonuc = new List<PortalKapatilanSatir>();
            await using (var reader = await cmd.ExecuteReaderAsync(ct))
            {
                // One row per closed line, in the column order of the final context SELECT. The
                // log INSERT yields no result set, so the reader lands directly on these rows.
                while (await reader.ReadAsync(ct))
                {
                    // sira and satirno come from NOT NULL columns of the table variable and are
                    // read directly. Text fields pass through Metin, and a NULL open quantity
                    // becomes 0.
                    sonuc.Add(new PortalKapatilanSatir(
                        Metin(reader, 0),
                        reader.GetInt32(1),
                        reader.GetInt32(2),
                        Metin(reader, 3),
                        Metin(reader, 4),
                        Metin(reader, 5),
                        Metin(reader, 6),
                        Metin(reader, 7),
                        Metin(reader, 8),
                        reader.IsDBNull(9) ? 0 : Convert.ToDouble(reader.GetValue(9)),
                        Metin(reader, 10)
                    ));
                }
            }
            // The reader block ends before this line because the connection cannot commit while a
            // data reader is still open on it. The returned list holds exactly the lines this
            // commit closed.
            await tx.CommitAsync(ct);
            return sonuc;
        }
        catch
        {
            // Rollback undoes the closes and their log rows; the exception is then rethrown to the
            // caller.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Reads a text column as a trimmed string and maps NULL or all-blank values to null, so a
    /// padded '   ' code reaches the notification as null. GetString requires a string-typed
    /// column, so this is used only for the text ordinals of the portal result.
    /// </summary>
    private static string? Metin(SqlDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
            return null;

        var deger = reader.GetString(ordinal).Trim();
        return deger.Length > 0 ? deger : null;
    }

    /// <summary>
    /// Ortak UPDATE akışı: Uid çözme, 600'lük chunk'lar ve tek transaction.
    /// </summary>
    private async Task<int> ExecuteUpdateAsync(
        string setClause,
        string oncesiKosulu,
        string aksiyonAdi,
        IReadOnlyList<SiparisSatirReferans> satirlar,
        string? temsilciKodu,
        int kullaniciId,
        string? kullaniciAdi,
        short? mikroKullaniciNo = null)
    {
        // An empty selection short-circuits to zero before any connection is opened.
        if (satirlar.Count == 0)
            return 0;

        var kodlar = TemsilciKodlari(temsilciKodu);

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // One transaction covers Uid resolution and all chunks. For example, 1,500 references run
        // as chunks of 600, 600 and 300, which commit or roll back together.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            // The resolved list replaces the input. A Uid-bearing reference whose line is gone is
            // dropped, while a reference without a Uid keeps its given coordinates.
            satirlar = await UidleriCozAsync(conn, tx, satirlar);
            if (satirlar.Count == 0)
            {
                await tx.CommitAsync();
                return 0;
            }

            int toplam = 0;
            foreach (var chunk in satirlar.Chunk(MaxSatirPerKomut))
            {
                // Chunk counts are summed. For close and reopen, the guard condition excludes
                // lines already in the target state, so a line referenced again in a later chunk
                // is not changed or logged a second time.
                toplam += await ExecuteUpdateChunkAsync(conn, tx, setClause, oncesiKosulu, aksiyonAdi,
                    chunk, kodlar, kullaniciId, kullaniciAdi, mikroKullaniciNo);
            }

            await tx.CommitAsync();
            return toplam;
        }
        catch
        {
            // A failure in any chunk rolls back every earlier chunk of this call and the exception
            // is rethrown.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Tek chunk'lık UPDATE + audit INSERT; etkilenen satır sayısını döner.
    /// </summary>
    private async Task<int> ExecuteUpdateChunkAsync(
        SqlConnection conn, SqlTransaction tx,
        string setClause,
        string oncesiKosulu,
        string aksiyonAdi,
        IReadOnlyList<SiparisSatirReferans> satirlar,
        List<string> kodlar,
        int kullaniciId,
        string? kullaniciAdi,
        short? mikroKullaniciNo)
    {
        // Same positional VALUES construction as the undo chunk. A reference with a NULL line
        // number matches every line of its document through the IS NULL branch of the join.
        var degerleri = new List<string>(satirlar.Count);
        var parametreler = new List<SqlParameter>(satirlar.Count * 3 + 4);

        for (int i = 0; i < satirlar.Count; i++)
        {
            degerleri.Add($"(@s_{i}, @i_{i}, @n_{i})");
            parametreler.Add(new SqlParameter($"@s_{i}", (object?)satirlar[i].Seri ?? DBNull.Value));
            parametreler.Add(new SqlParameter($"@i_{i}", satirlar[i].Sira));
            parametreler.Add(new SqlParameter($"@n_{i}", (object?)satirlar[i].SatirNo ?? DBNull.Value));
        }
        // The action name is the only thing that tells apart log rows of approve, close and reopen
        // written by this shared method.
        parametreler.Add(new SqlParameter("@aksiyon", aksiyonAdi));
        parametreler.Add(new SqlParameter("@kullaniciId", kullaniciId));
        parametreler.Add(new SqlParameter("@kullaniciAdi", (object?)kullaniciAdi ?? DBNull.Value));
        // Always bound, even as DBNull, because only the approve set clause references
        // @mikroKulNo. Close and reopen leave it unused, which SQL Server accepts.
        parametreler.Add(new SqlParameter("@mikroKulNo", (object?)mikroKullaniciNo ?? DBNull.Value));

        // setClause and oncesiKosulu are spliced in as SQL text, and in this class they are only
        // the literals passed by OnaylaAsync, KapatAsync and GeriAcAsync. Only the first
        // assignment of setClause gets the s. prefix; the others name the UPDATE target's columns
        // unqualified.
        var sql = $@"
            DECLARE @degisenler TABLE (
                sip_seri        NVARCHAR(20) NULL,
                sip_sira        INT NOT NULL,
                sip_satirno     INT NOT NULL,
                onceki_onayci   INT NULL,
                onceki_kapat_fl BIT NULL
            );

            UPDATE s
            SET s.{setClause}
            OUTPUT
                deleted.sip_evrakno_seri,
                deleted.sip_evrakno_sira,
                deleted.sip_satirno,
                deleted.sip_OnaylayanKulNo,
                deleted.sip_kapat_fl
            INTO @degisenler
            FROM dbo.SIPARISLER s
            INNER JOIN (VALUES {string.Join(", ", degerleri)}) AS v(seri, sira, satirNo)
                ON s.sip_evrakno_seri = v.seri
               AND s.sip_evrakno_sira = v.sira
               AND (v.satirNo IS NULL OR s.sip_satirno = v.satirNo)
            WHERE s.sip_iptal = 0
              AND {SiparisBelgeTipi.KosulFor("s")}
              AND {oncesiKosulu}";

        // The representative condition is added after oncesiKosulu in the same AND chain, so a
        // line must pass both to change.
        if (kodlar.Count > 0)
        {
            var ktaParam = kodlar.Select((_, i) => $"@k_{i}").ToList();
            sql += $@"
              AND s.sip_satici_kod COLLATE Turkish_CI_AI IN ({string.Join(", ", ktaParam.Select(p => p + " COLLATE Turkish_CI_AI"))})";
            for (int i = 0; i < kodlar.Count; i++)
                parametreler.Add(new SqlParameter($"@k_{i}", kodlar[i]));
        }

        // ExecuteScalar returns the first column of the first result set. That is this COUNT,
        // because the earlier statements produce no result sets.
        sql += $@";

            INSERT INTO dbo.APP_SIPARIS_AKSIYON_LOG
                (kullanici_id, kullanici_adi, aksiyon, sip_seri, sip_sira, sip_satirno,
                 onceki_onayci, onceki_kapat_fl)
            SELECT @kullaniciId, @kullaniciAdi, @aksiyon,
                   sip_seri, sip_sira, sip_satirno,
                   onceki_onayci, onceki_kapat_fl
            FROM @degisenler;

            SELECT COUNT(*) FROM @degisenler;";

        using var cmd = new SqlCommand(sql, conn, tx);
        cmd.Parameters.AddRange(parametreler.ToArray());
        var sonuc = await cmd.ExecuteScalarAsync();
        // A null or DBNull scalar would mean no count came back, and is treated as zero changed
        // lines.
        return sonuc is null or DBNull ? 0 : Convert.ToInt32(sonuc);
    }

    /// <summary>
    /// Splits a comma-separated representative list, trimming each entry and dropping empty ones. '
    /// A1, ,B2 ' gives [A1, B2], while null, '' or ',,' give an empty list, which callers read as
    /// no filter. Duplicates are kept and become extra IN parameters.
    /// </summary>
    private static List<string> TemsilciKodlari(string? temsilciKodu)
    {
        if (string.IsNullOrEmpty(temsilciKodu))
            return new List<string>();

        return temsilciKodu.Split(',')
            .Select(k => k.Trim())
            .Where(k => k.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Aksiyon log okuyucusu. Churn 'sil' kayıtları (ürün belgede hâlâ aktifse) ve
    /// tekrar-onay 'diger' kayıtları gizlenir; hard-delete'te bağlam snapshot'tan gelir.
    /// </summary>
    public async Task<IReadOnlyList<SiparisAksiyonLogDto>> GetAuditAsync(
        string? aksiyon, string? kullaniciAdiKismi, string? seri, int? sira, int limit)
    {
        // No transaction: this query only reads.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // limit is forced into 1..500, so 0 reads one row and 10,000 reads 500. The clamped int is
        // inlined into TOP as a literal rather than bound as a parameter.
        limit = Math.Clamp(limit, 1, 500);

        // The CTE takes the newest rows by log_id that pass the optional filters before churn and
        // re-approval rows are hidden below. The result can therefore hold fewer than limit rows
        // even when older matching entries exist.
        var sql = $@"
            WITH son AS (
                SELECT TOP ({limit})
                    log.log_id, log.olusturma_t, log.kullanici_id, log.kullanici_adi,
                    log.aksiyon, log.sip_seri, log.sip_sira, log.sip_satirno,
                    log.onceki_onayci, log.onceki_kapat_fl,
                    -- Hard-delete snapshot'ı: satır gittiyse bağlam buradan gelir (COALESCE altta).
                    log.sil_stok_kod, log.sil_stok_adi, log.sil_musteri_kod, log.sil_cari_unvan
                FROM dbo.APP_SIPARIS_AKSIYON_LOG log
                WHERE 1 = 1";

        // Filters are appended only for values that were supplied, each with its own parameter. A
        // null or whitespace argument adds no condition on its column.
        var p = new List<SqlParameter>(5);

        if (!string.IsNullOrWhiteSpace(aksiyon))
        {
            sql += " AND log.aksiyon = @aksiyon";
            p.Add(new SqlParameter("@aksiyon", aksiyon.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(kullaniciAdiKismi))
        {
            // Partial, case- and accent-insensitive match on the stored user name: 'ahm' finds
            // 'Ahmet' and 'AHMET'.
            sql += " AND log.kullanici_adi COLLATE Turkish_CI_AI LIKE @kAdi COLLATE Turkish_CI_AI";
            p.Add(new SqlParameter("@kAdi", $"%{kullaniciAdiKismi.Trim()}%"));
        }
        if (!string.IsNullOrWhiteSpace(seri))
        {
            sql += " AND log.sip_seri = @seri";
            p.Add(new SqlParameter("@seri", seri.Trim()));
        }
        // A null, zero or negative sira adds no condition rather than matching those values.
        if (sira.HasValue && sira > 0)
        {
            sql += " AND log.sip_sira = @sira";
            p.Add(new SqlParameter("@sira", sira.Value));
        }

        // ORDER BY is allowed inside the CTE because TOP is present, and there it decides which
        // rows are taken. The outer ORDER BY decides the order in which they are returned.
        sql += $@"
                ORDER BY log.log_id DESC
            )
            SELECT
                son.log_id              AS logId,
                son.olusturma_t         AS olusturmaT,
                son.kullanici_id        AS kullaniciId,
                son.kullanici_adi       AS kullaniciAdi,
                son.aksiyon,
                son.sip_seri            AS sipSeri,
                son.sip_sira            AS sipSira,
                son.sip_satirno         AS sipSatirNo,
                son.onceki_onayci       AS oncekiOnayci,
                son.onceki_kapat_fl     AS oncekiKapatFl,
                -- Hard-delete'te bağlam snapshot'tan (sil_*), aksi halde canlı satırdan.
                -- DİKKAT: hard-delete satırı SIPARISLER'den gittikten sonra Mikro hayatta kalan
                -- bir satırı AYNI satirno koordinatına yeniden numaralandırabilir; o yüzden
                -- aşağıdaki sip join'i hard-delete'te (sil_stok_kod IS NOT NULL) kapalı tutulur,
                -- yoksa COALESCE renumber kurbanı yanlış ürünü/cariyi gösterirdi.
                COALESCE(sip.sip_stok_kod, son.sil_stok_kod)        AS stokKodu,
                COALESCE(sto.sto_isim, son.sil_stok_adi)            AS stokIsim,
                COALESCE(sip.sip_musteri_kod, son.sil_musteri_kod)  AS cariKodu,
                COALESCE(c.cari_unvan1, son.sil_cari_unvan)         AS cariUnvan,
                onayci.KULLANICI_UZUN_ADI AS oncekiOnayciAdi
            FROM son
            LEFT JOIN dbo.SIPARISLER sip
                ON sip.sip_evrakno_seri = son.sip_seri
               AND sip.sip_evrakno_sira = son.sip_sira
               AND sip.sip_satirno      = son.sip_satirno
               -- Belge ailesi: bu koordinat verilen siparişte de dolu olabilir (üretimde 2.487
               -- çakışan satır) ve o satır bağlanırsa log'da BAŞKA bir belgenin ürünü/carisi görünür.
               AND {SiparisBelgeTipi.KosulFor("sip")}
               -- Hard-delete'te canlı satıra BAĞLANMA: o koordinatta artık renumber'la kaymış
               -- başka bir satır olabilir → snapshot (sil_*) kullan. Soft-delete (snapshot NULL,
               -- satır iptal=1 olarak durur) ve diğer aksiyonlar canlı join'i kullanmaya devam eder.
               AND son.sil_stok_kod IS NULL
            LEFT JOIN dbo.STOKLAR sto        ON sto.sto_kod  = sip.sip_stok_kod
            LEFT JOIN dbo.CARI_HESAPLAR c    ON c.cari_kod   = sip.sip_musteri_kod
            -- onceki_onayci = sip_OnaylayanKulNo eski degeri = MIKRO NO.
            -- KULLANICILAR_VIEW = Mikro'nun kendi user listesi view'i; app + Mikro UI
            -- onaylarini gercek tam isimle gosterir (NO -> KULLANICI_UZUN_ADI).
            LEFT JOIN dbo.KULLANICILAR_VIEW onayci ON onayci.KULLANICI_NO = son.onceki_onayci
            -- Churn 'sil' filtresi (ÜRÜN bazlı — eskiden satirno koordinat bazlıydı):
            -- Mikro 'kaydet', bir belgenin satırlarını sil+yeniden-ekle (delete+reinsert) ile
            -- churn eder; trigger'ın AFTER DELETE dalı silinen her satıra 'sil' yazar. Eski filtre
            -- 'aynı (seri,sıra,satirno) koordinatında aktif satır var mı' ya bakıyordu; AMA bir
            -- satır gerçekten silinince Mikro alttaki hayatta kalan satırları YUKARI numaralandırır
            -- (örn. satirno 5 → 3). O zaman silinen satirno'ya başka bir canlı satır kayar ve eski
            -- filtre gerçek silmeyi churn sanıp YANLIŞLIKLA gizlerdi (kullanıcı '2 satır sildim ama
            -- 1 görünüyor' diye bildirdi). Çözüm: koordinat yerine ÜRÜN'e bak — silinen ürün
            -- (sil_stok_kod) belgede HÂLÂ aktif bir satır olarak duruyorsa o 'sil' churn/replace
            -- artefaktıdır (satır silinip aynı ürünle yeniden eklenmiş) → gizle. Ürün belgeden
            -- gitmişse gerçek silmedir → göster. Renumber'a bağışık. Soft-delete (sil_stok_kod NULL)
            -- ve snapshot'sız eski kayıtlar daima görünür (üründen emin olamadığımızda gösteririz).
            WHERE NOT (
                son.aksiyon = 'sil'
                AND son.sil_stok_kod IS NOT NULL
                AND EXISTS (
                    SELECT 1 FROM dbo.SIPARISLER cx
                    WHERE cx.sip_evrakno_seri = son.sip_seri
                      AND cx.sip_evrakno_sira = son.sip_sira
                      AND {SiparisBelgeTipi.KosulFor("cx")}
                      AND ISNULL(cx.sip_iptal, 0) = 0
                      AND cx.sip_stok_kod = son.sil_stok_kod
                )
            )
            -- 'diger' gizleme: zaten onaylı bir satırın onaylayanı (sip_OnaylayanKulNo)
            -- sıfırdan farklı BAŞKA bir kullanıcıya değişince trigger 'diger' yazar
            -- (yeniden-onay / onaylayan değişimi). İlk onay zaten ayrı bir 'onayla'
            -- kaydında durur; bu tekrar-onay denetim için gürültü → gizle. onceki_onayci > 0
            -- garanti: 'diger' yalnız >0 → >0 geçişinden doğar (0 → >0 zaten 'onayla' olur),
            -- yine de defansif: önceki onaycısı olmayan (theoretik) 'diger' görünür kalsın.
            AND NOT (
                son.aksiyon = 'diger'
                AND ISNULL(son.onceki_onayci, 0) > 0
            )
            ORDER BY son.log_id DESC";

        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddRange(p.ToArray());

        await using var reader = await cmd.ExecuteReaderAsync();
        // Capacity is the clamped limit, the most rows the query can return.
        var liste = new List<SiparisAksiyonLogDto>(limit);
        while (await reader.ReadAsync())
        {
            // OlusturmaT keeps the stored clock value and only gets its Kind set to UTC, with no
            // conversion. The stock, account and previous-approver text fields are trimmed, and
            // empty results become null, so a line with no live match and no snapshot shows null
            // rather than blanks.
            liste.Add(new SiparisAksiyonLogDto
            {
                LogId = Convert.ToInt64(reader["logId"]),
                OlusturmaT = DateTime.SpecifyKind(Convert.ToDateTime(reader["olusturmaT"]), DateTimeKind.Utc),
                KullaniciId = Convert.ToInt32(reader["kullaniciId"]),
                KullaniciAdi = reader["kullaniciAdi"]?.ToString(),
                Aksiyon = reader["aksiyon"]?.ToString() ?? "",
                SipSeri = reader["sipSeri"]?.ToString(),
                SipSira = Convert.ToInt32(reader["sipSira"]),
                SipSatirNo = Convert.ToInt32(reader["sipSatirNo"]),
                OncekiOnayci = reader.GetInt32OrNull("oncekiOnayci"),
                OncekiKapatFl = reader["oncekiKapatFl"] != DBNull.Value ? (bool?)Convert.ToBoolean(reader["oncekiKapatFl"]) : null,
                StokKodu = reader["stokKodu"]?.ToString()?.Trim() is { Length: > 0 } skV ? skV : null,
                StokIsim = reader["stokIsim"]?.ToString()?.Trim() is { Length: > 0 } sht ? sht : null,
                CariKodu = reader["cariKodu"]?.ToString()?.Trim() is { Length: > 0 } ckT ? ckT : null,
                CariUnvan = reader["cariUnvan"]?.ToString()?.Trim() is { Length: > 0 } cut ? cut : null,
                OncekiOnayciAdi = reader["oncekiOnayciAdi"]?.ToString()?.Trim() is { Length: > 0 } oaT ? oaT : null
            });
        }
        return liste;
    }

    // =====================================================================
    // KISMİ KAPAT: açık satırı kapanan ve açık kalan iki satıra böler
    // =====================================================================

    /// <summary>
    /// Seçili satırın açık miktarından istenen kadarını kapatır. İstenen miktar açığın
    /// tamamıysa satır doğrudan kapatılır; değilse kapanan parça yeni bir satıra kopyalanır
    /// ve kaynak satırın miktarı düşülür. Bölme, tutar paylaştırma ve audit tek batch'te.
    /// </summary>
    public async Task<KismiKapatResponse> KismiKapatAsync(
        string seri, int sira, int satirNo, decimal miktar,
        string? temsilciKodu, int kullaniciId, string? kullaniciAdi,
        short mikroKullaniciNo, Guid? uid = null, CancellationToken ct = default)
    {
        // Set fragments are chosen first. Without a positive user number both are empty, and the
        // user columns of the source line and the copy keep their copied or existing values.
        var (kullaniciSet, kopyaKullaniciSet) = KismiKapatKullaniciSet(mikroKullaniciNo > 0);

        var kodlar = TemsilciKodlari(temsilciKodu);

        // No client transaction is opened here; the batch from KismiKapatSql begins, commits or
        // rolls back its own.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // SafeUid rejects Guid.Empty, so a null or empty Uid falls back to the seri, sira and
        // satirNo the caller gave.
        if (uid.HasValue && SafeUid(uid))
        {
            // Uid verilmişse koordinatları satırın KENDİ değerlerinden al; satır artık
            // yoksa 'bulunamadi'.
            var cozulenler = await UidleriCozAsync(conn, null,
                new[] { new SiparisSatirReferans { Seri = seri, Sira = sira, SatirNo = satirNo, Uid = uid } }, ct);
            // The Uid no longer resolves to a non-cancelled line with sip_tip and sip_cins 0. Not
            // found is returned before any SQL for the split runs.
            if (cozulenler.Count == 0)
                return new KismiKapatResponse { Durum = "bulunamadi" };

            // The reference was built with a SatirNo, so the resolved SatirNo is always set. A
            // stored NULL seri is later bound as DBNull.
            seri = cozulenler[0].Seri!;
            sira = cozulenler[0].Sira;
            satirNo = cozulenler[0].SatirNo!.Value;
        }

        // @kapatilacak is converted from decimal to float to match the float arithmetic of the
        // batch, which then rounds it to six decimals.
        var paramlar = new List<SqlParameter>
        {
            new("@seri", (object?)seri ?? DBNull.Value),
            new("@sira", sira),
            new("@satirno", satirNo),
            new("@kapatilacak", (double)miktar),
            new("@eps", KismiKapatEpsilon),
            new("@kullaniciId", kullaniciId),
            new("@kullaniciAdi", (object?)kullaniciAdi ?? DBNull.Value),
        };

        if (mikroKullaniciNo > 0)
            paramlar.Add(new SqlParameter("@mikroKulNo", mikroKullaniciNo));

        // Temsilci kapsamı: yalnız verilen satıcı kodlarının satırları.
        var kapsamKosulu = "";
        // The scope fragment is appended to the locking SELECT. If the line's representative is
        // not in the list, no variables are assigned, @guid stays NULL and the result is
        // 'bulunamadi'.
        if (kodlar.Count > 0)
        {
            var ktaParam = kodlar.Select((_, i) => $"@k_{i}").ToList();
            kapsamKosulu += $@"
              AND s.sip_satici_kod COLLATE Turkish_CI_AI IN ({string.Join(", ", ktaParam.Select(p => p + " COLLATE Turkish_CI_AI"))})";
            for (int i = 0; i < kodlar.Count; i++)
                paramlar.Add(new SqlParameter($"@k_{i}", kodlar[i]));
        }

        var sql = KismiKapatSql(kapsamKosulu, kullaniciSet, kopyaKullaniciSet);

        // CommandTimeout is 60 seconds, twice the SqlCommand default, for a batch that locks,
        // copies a full row and writes twice.
        await using var cmd = new SqlCommand(sql, conn)
        {
            CommandTimeout = 60
        };
        cmd.Parameters.AddRange(paramlar.ToArray());

        // With SET NOCOUNT ON and no result-producing statement before it, the only result set is
        // the final one-row SELECT of status values.
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // No row means the batch ended before its final SELECT; this is reported as not found.
        if (!await reader.ReadAsync(ct))
            return new KismiKapatResponse { Durum = "bulunamadi" };

        // Example with sip_miktar 5 and nothing delivered. A request of 5 gives 'tam', kapatilan
        // 5, kalan 0 and YeniSatirNo null. A request of 2 gives 'kismi', kapatilan 2, kalan 3 and
        // the new line's number.
        return new KismiKapatResponse
        {
            Durum = reader["durum"]?.ToString() ?? "bulunamadi",
            KapatilanMiktar = OndalikOku(reader, "kapatilan"),
            KalanMiktar = OndalikOku(reader, "kalan"),
            YeniSatirNo = reader["yeniSatirNo"] != DBNull.Value
                ? Convert.ToInt32(reader["yeniSatirNo"])
                : null,
        };
    }

    /// <summary>
    /// mikroNoVar=false → boş; true → bölünen satırda yalnız lastup_user,
    /// kopyada create_user + lastup_user.
    /// </summary>
    private static (string KullaniciSet, string KopyaKullaniciSet) KismiKapatKullaniciSet(bool mikroNoVar)
    {
        // The fragments start with a comma because they are appended after existing assignments in
        // the SET lists of the batch.
        if (!mikroNoVar)
            return (string.Empty, string.Empty);

        return (", sip_lastup_user = @mikroKulNo", ", sip_create_user = @mikroKulNo, sip_lastup_user = @mikroKulNo");
    }

    /// <summary>
    /// kapsamKosulu goes right after the last condition of the locking SELECT. kullaniciSet goes
    /// after the source-line SET lists, and kopyaKullaniciSet after the copy's SET list. The batch
    /// manages its own transaction, which is why KismiKapatAsync runs it without one.
    /// </summary>
    private static string KismiKapatSql(string kapsamKosulu, string kullaniciSet, string kopyaKullaniciSet)
    {
        // Trace with sip_miktar 5, teslim 1 and a request of 2: @acik is 4, and 2 is below 4 minus
        // eps, so the split runs with @kalanMiktar 3 and @oran 0.4. The copy gets miktar 2 and 40%
        // of discounts and tax; the source keeps 3, the rest, and its delivered 1. A request of 4
        // or more takes the full-close branch and reports kapatilan 4, capping any excess at the
        // open amount. XACT_ABORT makes a runtime error roll back the open transaction.
        return $@"
SET XACT_ABORT ON; SET NOCOUNT ON;

-- Kopya tablosu transaction'ın DIŞINDA kuruluyor: 'bulunamadi' dalında ROLLBACK var ve
-- transaction içinde yaratılan geçici tablo geri alınır — sondaki DROP 'invalid object'e
-- düşerdi. TOP 0 ile yalnız şema kopyalanır; satır bölme dalında INSERT ile doldurulur.
-- TİP SÜZGECİ YOK: satır okumuyor (WHERE 1 = 0), yalnız kolon şemasını kopyalıyor.
SELECT TOP 0 * INTO #kapanan FROM dbo.SIPARISLER WHERE 1 = 0;

DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());   -- Mikro tarihleri YEREL saat taşır
DECLARE @sifirGuid uniqueidentifier = '00000000-0000-0000-0000-000000000000';
DECLARE @guid uniqueidentifier, @miktar float, @miktar2 float, @teslim float,
        @bfiyat float, @vergi float,
        @i1 float, @i2 float, @i3 float, @i4 float, @i5 float, @i6 float,
        @oncekiOnayci int, @oncekiKapat bit;
DECLARE @durum varchar(20) = 'bulunamadi', @kapatilan float = 0, @kalan float = 0;
DECLARE @yeniSatirNo int = NULL;

BEGIN TRAN;

-- Kaynak satırı OKURKEN kilitle: iki kullanıcı aynı satırı aynı anda bölerse ikincisi
-- birincinin düşürülmüş miktarını görsün, ikisi de orijinal 5'ten hesap yapmasın.
-- Ön koşullar KapatAsync ile aynı (iptal değil + kapalı değil), ek olarak 'açık miktarı
-- olmalı' — bölünecek bir şey kalmamışsa işlem anlamsız.
--
-- ⚠ BELGE AİLESİ KOŞULU ŞART. Bu bir skaler atama SELECT'i: WHERE birden fazla satır
-- döndürürse hata VERMEZ, son satırın değerleri kazanır ve @guid ile hangi belgenin
-- bölüneceği sorgu planına kalır. Süzgeçsiz hâlde aynı (seri, sıra, satırno) koordinatı
-- verilen siparişte de dolu olabiliyordu (üretimde 2.487 çakışan satır).
SELECT @guid         = s.sip_Guid,
       @miktar       = s.sip_miktar,
       @miktar2      = ISNULL(s.sip_miktar2, 0),
       @teslim       = ISNULL(s.sip_teslim_miktar, 0),
       @bfiyat       = ISNULL(s.sip_b_fiyat, 0),
       @vergi        = ISNULL(s.sip_vergi, 0),
       @i1           = ISNULL(s.sip_iskonto_1, 0),
       @i2           = ISNULL(s.sip_iskonto_2, 0),
       @i3           = ISNULL(s.sip_iskonto_3, 0),
       @i4           = ISNULL(s.sip_iskonto_4, 0),
       @i5           = ISNULL(s.sip_iskonto_5, 0),
       @i6           = ISNULL(s.sip_iskonto_6, 0),
       @oncekiOnayci = s.sip_OnaylayanKulNo,
       @oncekiKapat  = s.sip_kapat_fl
FROM dbo.SIPARISLER s WITH (UPDLOCK, HOLDLOCK)
WHERE s.sip_evrakno_seri = @seri
  AND s.sip_evrakno_sira = @sira
  AND s.sip_satirno      = @satirno
  AND {SiparisBelgeTipi.KosulFor("s")}
  AND s.sip_iptal  = 0
  AND s.sip_hidden = 0
  AND s.sip_kapat_fl = 0
  AND ISNULL(s.sip_teslim_miktar, 0) < s.sip_miktar{kapsamKosulu};

DECLARE @acik float = ISNULL(@miktar, 0) - ISNULL(@teslim, 0);

-- Miktarlar 6 ondalığa sabitlenir. Canlıda açık 497.961 satırın HİÇBİRİNDE sip_miktar 4
-- ondalığı aşmıyor (m²/kg/adet), yani bu yuvarlama gerçek hiçbir değeri değiştirmez; yaptığı
-- iş float aritmetiğinin kalıntısını süpürmek. Onsuz 4,1 − 1,1 = 2,9999999999999996 olur ve
-- kaynak satıra bu yazılırdı: ekranda '3' görünen ama toplamı orijinali tutmayan bir miktar.
SET @kapatilacak = ROUND(@kapatilacak, 6);

IF @guid IS NULL OR @acik <= @eps
BEGIN
    ROLLBACK TRAN;
END
ELSE IF @kapatilacak >= @acik - @eps
BEGIN
    -- TAM KAPATMA — istenen miktar açığın tamamı. Bölmek 0 adetlik açık bir satır bırakırdı;
    -- bunun yerine KapatAsync ile birebir aynı işi yap (audit aksiyonu da 'kapat').
    UPDATE dbo.SIPARISLER
    SET sip_kapat_fl = 1, sip_lastup_date = @now{kullaniciSet}
    WHERE sip_Guid = @guid;

    INSERT INTO dbo.APP_SIPARIS_AKSIYON_LOG
        (kullanici_id, kullanici_adi, aksiyon, sip_seri, sip_sira, sip_satirno,
         onceki_onayci, onceki_kapat_fl, kismi_kapatilan, kismi_kalan)
    VALUES
        (@kullaniciId, @kullaniciAdi, 'kapat', @seri, @sira, @satirno,
         @oncekiOnayci, @oncekiKapat, @acik, 0);

    SET @durum = 'tam'; SET @kapatilan = @acik; SET @kalan = 0;
    COMMIT TRAN;
END
ELSE
BEGIN
    DECLARE @kalanMiktar float = ROUND(@miktar - @kapatilacak, 6);
    DECLARE @oran float = @kapatilacak / @miktar;

    -- Yeni satır numarası evrağın MAX+1'i. UPDLOCK/HOLDLOCK, aynı evrakta eş zamanlı ikinci
    -- bir bölmenin AYNI numarayı almasını engeller (teklif INSERT'ündeki sıra alma deseni).
    -- ⚠ TİP SÜZGECİ YOK: numara tahsis eden sorgular her iki aileyi de görmelidir, yoksa
    -- verilen siparişin kullandığı bir numara yeniden dağıtılır. Aynı karar
    -- TeklifRepository.Olustur ve .Duzenle'de de veriliyor; gerekçe Common/SiparisBelgeTipi.cs.
    SELECT @yeniSatirNo = ISNULL(MAX(x.sip_satirno), -1) + 1
    FROM dbo.SIPARISLER x WITH (UPDLOCK, HOLDLOCK)
    WHERE x.sip_evrakno_seri = @seri AND x.sip_evrakno_sira = @sira;

    -- TUTAR BÖLÜNMESİ.
    -- sip_tutar: Mikro'da her satırda ROUND(sip_b_fiyat × sip_miktar, 2)'ye eşit (canlıda
    --   5.500 açık satırın tamamında sapma 0) → iki parça da aynı kuralla kurulur, yani her
    --   satır kendi içinde Mikro'nun beklediği bağıntıyı korur.
    -- İskonto/vergi: YUVARLANMAZ. Mikro iskonto YÜZDESİNİ saklamaz, tutar/baz oranından geri
    --   türetir; yuvarlanmış iskonto kusuratlı yüzde gösterir (bkz. TeklifRepository.Olustur).
    --   Kapatılan parça orandan, kalan parça 'orijinal − kapatılan' olarak kurulur → iki
    --   satırın toplamı orijinali birebir korur, kuruş kaçmaz.
    DECLARE @kMiktar2 float = ROUND(@miktar2 * @oran, 6);
    DECLARE @kI1 float = @i1 * @oran, @kI2 float = @i2 * @oran, @kI3 float = @i3 * @oran,
            @kI4 float = @i4 * @oran, @kI5 float = @i5 * @oran, @kI6 float = @i6 * @oran;
    DECLARE @kVergi float = @vergi * @oran;

    -- 1) KAPATILAN PARÇA — kaynak satırın birebir kopyası. SELECT * bilerek: SIPARISLER'in
    --    140 kolonu (cari, satıcı, tarih, srmrk, depo, döviz, onay durumu, vergi pointer'ı…)
    --    tek tek sayılmadan taşınır ve Mikro sürüm yükseltmesinde kolon eklerse kopya
    --    kendiliğinden kapsar. Sonra yalnız farklılaşan alanlar ezilir.
    INSERT INTO #kapanan SELECT * FROM dbo.SIPARISLER WHERE sip_Guid = @guid;

    UPDATE #kapanan
    SET sip_Guid      = NEWID(),
        sip_satirno   = @yeniSatirNo,
        sip_miktar    = @kapatilacak,
        sip_miktar2   = @kMiktar2,
        sip_tutar     = ROUND(@bfiyat * @kapatilacak, 2),
        sip_iskonto_1 = @kI1, sip_iskonto_2 = @kI2, sip_iskonto_3 = @kI3,
        sip_iskonto_4 = @kI4, sip_iskonto_5 = @kI5, sip_iskonto_6 = @kI6,
        sip_vergi     = @kVergi,
        sip_kapat_fl  = 1,
        -- Kopya hiç sevk görmedi; teslim/rezervasyon değerleri kaynaktan taşınmamalı.
        sip_teslim_miktar            = 0,
        sip_rezervasyon_miktari      = 0,
        sip_rezerveden_teslim_edilen = 0,
        sip_planlananmiktar          = 0,
        -- Sevk/rezervasyon bağları kaynak satırın kimliğine aittir. Canlıda bu alanlar zaten
        -- sıfır-guid (açık 5.497 satırda doğrulandı); sıfırlama savunma amaçlı.
        sip_stal_uid = @sifirGuid,
        sip_Rez_uid  = @sifirGuid,
        -- Mikro'nun kendi replikasyon/değişiklik izleme alanları yeni satırda sıfırdan başlar.
        sip_DBCno = 0, sip_SpecRECno = 0, sip_Hash = 0, sip_checksum = 0, sip_degisti = 0,
        sip_create_date = @now, sip_lastup_date = @now{kopyaKullaniciSet};

    -- TİP SÜZGECİ YOK: INSERT. #kapanan, ailesi zaten doğrulanmış kaynak satırın birebir
    -- kopyasıdır (sip_tip/sip_cins dahil), dolayısıyla kapanan parça da aynı ailede doğar.
    INSERT INTO dbo.SIPARISLER SELECT * FROM #kapanan;

    -- 2) KAYNAK SATIR — kapatılan miktar düşülür, satır AÇIK kalır. sip_Guid'e ve
    --    sip_teslim_miktar'a DOKUNULMAZ; @kapatilacak < @acik olduğu için yeni miktar
    --    teslim edilenin altına düşemez.
    UPDATE dbo.SIPARISLER
    SET sip_miktar    = @kalanMiktar,
        sip_miktar2   = @miktar2 - @kMiktar2,
        sip_tutar     = ROUND(@bfiyat * @kalanMiktar, 2),
        sip_iskonto_1 = @i1 - @kI1, sip_iskonto_2 = @i2 - @kI2, sip_iskonto_3 = @i3 - @kI3,
        sip_iskonto_4 = @i4 - @kI4, sip_iskonto_5 = @i5 - @kI5, sip_iskonto_6 = @i6 - @kI6,
        sip_vergi     = @vergi - @kVergi,
        sip_lastup_date = @now{kullaniciSet}
    WHERE sip_Guid = @guid;

    -- Audit: İKİ kayıt. Birincisi kaynak satırın koordinatına düşer ve bekleyen listedeki kart
    -- rozetini besler ('2 adet kapattı · 3 kaldı'); ikincisi yeni kapalı satırın nereden
    -- geldiğini açıklar. Yeni satırın 'önceki değer'i yoktur (satır bu işlemde doğdu) → NULL.
    INSERT INTO dbo.APP_SIPARIS_AKSIYON_LOG
        (kullanici_id, kullanici_adi, aksiyon, sip_seri, sip_sira, sip_satirno,
         onceki_onayci, onceki_kapat_fl, kismi_kapatilan, kismi_kalan)
    VALUES
        (@kullaniciId, @kullaniciAdi, 'kismi-kapat', @seri, @sira, @satirno,
         @oncekiOnayci, @oncekiKapat, @kapatilacak, @kalanMiktar),
        (@kullaniciId, @kullaniciAdi, 'kismi-kapat', @seri, @sira, @yeniSatirNo,
         NULL, NULL, @kapatilacak, @kalanMiktar);

    SET @durum = 'kismi'; SET @kapatilan = @kapatilacak; SET @kalan = @kalanMiktar;
    COMMIT TRAN;
END

DROP TABLE #kapanan;

SELECT @durum AS durum, @kapatilan AS kapatilan, @kalan AS kalan, @yeniSatirNo AS yeniSatirNo;";
    }

    /// <summary>
    /// Ondalık okuma: NULL ve taşma durumunda 0.
    /// </summary>
    private static decimal OndalikOku(SqlDataReader reader, string kolon)
    {
        // A NULL value becomes 0m.
        if (reader[kolon] == DBNull.Value)
            return 0m;

        // Values outside decimal's range, roughly ±7.9e28, make Convert.ToDecimal throw
        // OverflowException, which is also mapped to 0m rather than failing the response.
        try
        {
            return Convert.ToDecimal(reader[kolon]);
        }
        catch (OverflowException)
        {
            return 0m;
        }
    }

    /// <summary>
    /// Uid taşıyan referansları fiziksel (seri, sıra, satırno) koordinatına çözer.
    /// Uid'siz referanslar olduğu gibi kalır; çözülemeyen Uid'li referanslar düşer.
    /// Boş satırno (belge seviyesi) referanslarda satırno boş kalır.
    /// </summary>
    internal static async Task<IReadOnlyList<SiparisSatirReferans>> UidleriCozAsync(
        SqlConnection conn,
        SqlTransaction? tx,
        IReadOnlyList<SiparisSatirReferans> satirlar,
        CancellationToken ct = default)
    {
        // Collects distinct usable Uids. Null and Guid.Empty both count as no Uid, and a Uid
        // repeated across references is looked up once.
        var uidler = satirlar
            .Where(s => SafeUid(s.Uid))
            .Select(s => s.Uid!.Value)
            .Distinct()
            .ToList();
        // With no Uids to resolve, the caller's list is returned as is and no query runs.
        if (uidler.Count == 0)
            return satirlar;

        var konumlar = new Dictionary<Guid, (string? Seri, int Sira, int SatirNo)>();
        // One parameter per Uid, so each lookup command of up to 600 Uids stays under the
        // per-request parameter limit.
        foreach (var chunk in uidler.Chunk(MaxSatirPerKomut))
        {
            var adlar = chunk.Select((_, i) => $"@u{i}").ToList();
            // Only lines that are not cancelled and have sip_tip 0 and sip_cins 0 resolve. A Uid
            // of any other line stays out of the dictionary, and its reference is dropped later.
            using var cmd = new SqlCommand($@"
                SELECT sip_Guid, sip_evrakno_seri, sip_evrakno_sira, sip_satirno
                FROM dbo.SIPARISLER
                WHERE sip_Guid IN ({string.Join(", ", adlar)})
                  AND sip_iptal = 0
                  AND sip_tip = 0 AND sip_cins = 0", conn, tx);
            for (int i = 0; i < chunk.Length; i++)
                cmd.Parameters.Add(new SqlParameter(adlar[i], chunk[i]));

            // tx may be null, as in KismiKapatAsync. The lookup then runs outside any transaction
            // on the given connection.
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Keyed by the line's Guid, so each entry records where that line currently sits.
                // A NULL seri is kept as null.
                konumlar[reader.GetGuid(0)] = (
                    reader.IsDBNull(1) ? null : reader.GetString(1),
                    reader.GetInt32(2),
                    reader.GetInt32(3));
            }
        }

        var sonuc = new List<SiparisSatirReferans>(satirlar.Count);
        // The output keeps the input order. Unresolved Uid references are skipped, so the result
        // can be shorter than the input.
        foreach (var satir in satirlar)
        {
            if (!SafeUid(satir.Uid))
            {
                sonuc.Add(satir);
                continue;
            }

            if (konumlar.TryGetValue(satir.Uid!.Value, out var konum))
            {
                // The with expression yields a new reference with coordinates taken from the live
                // line. A whole-document reference with a null SatirNo stays whole-document, so
                // its Uid only fixes the document. For example, (A, 5, 2, uid) whose line now sits
                // at (A, 5, 1) becomes (A, 5, 1).
                sonuc.Add(satir with
                {
                    Seri = konum.Seri,
                    Sira = konum.Sira,
                    SatirNo = satir.SatirNo.HasValue ? konum.SatirNo : null
                });
            }
        }
        return sonuc;
    }

    /// <summary>
    /// Null and Guid.Empty are treated alike as no Uid. Every Uid branch in this class goes through
    /// this test, so an empty Guid never triggers a lookup.
    /// </summary>
    internal static bool SafeUid(Guid? uid)
        => uid.HasValue && uid.GetValueOrDefault() != Guid.Empty;
}
