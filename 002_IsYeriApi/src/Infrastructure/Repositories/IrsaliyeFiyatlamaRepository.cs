/*
 * Reads document headers and their pricing state from SQL Server, filtered by date, by
 * sales-representative scope or by the user who sent them, and records one finishing notice per
 * user and day. Each method opens its own connection from _factory, builds the command text from
 * shared static SQL fragments, and binds only the user-supplied values as parameters. The two
 * daily list methods and the approvals list first read flat header rows through
 * GunlukBaslikTaraAsync. Only when that returns rows do they hand the same open connection to
 * GunlukBelgeleriAsync, which builds the result objects. The count and representative-list methods
 * read their own single-pass aggregates instead.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Text;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    /// <summary>Tek belgenin başlığı — kalem sayısı, toplam ve GİB kuyruk bilgisiyle birlikte.
    /// Belge yoksa null.</summary>
    private static async Task<FiyatlamaListeDto?> BaslikOkuAsync(SqlConnection conn, Belge belge)
    {
        // The command text interpolates fixed fragments, and @fat is the only parameter. MapListe
        // reads this row, so every alias it needs must stay present here. A rename or a dropped
        // column fails at read time, not at build time.
        await using var cmd = new SqlCommand($@"
            SELECT cha.cha_evrakno_seri AS seri, cha.cha_evrakno_sira AS sira,
                   CAST(cha.cha_tarihi AS date) AS tarih, cha.cha_kod AS cari_kod,
                   ca.cari_unvan1 AS cari_unvan,
                   NULLIF(cha.cha_srmrkkodu, N'') AS srmrk_kodu, som.som_isim AS srmrkIsim,
                   cha.cha_satici_kodu AS satici_kodu,
                   {StoksuzSel},
                   CAST(cha.cha_Guid AS nvarchar(50)) AS fatura_guid,
                   -- Kalem sayısı + toplam evrağın TÜM bacaklarından. Burada korelasyonlu alt sorgu
                   -- güvenli (GetListeAsync'ten farklı olarak): sorgu TEK belgeye kilitli, tarih
                   -- aralığı yok → bacak seti bir kez çözülür.
                   -- STOKSUZ belgede stok bacak seti BOŞ (cinsi≠6) → kalem/tutar cha satırlarından
                   -- toplanır; yoksa arşivdeki masraf faturası 0 kalem ve 0,00 tutarla görünürdü.
                   CASE WHEN cha.cha_cinsi = 6 THEN
                   (SELECT COUNT(*) FROM dbo.STOK_HAREKETLERI s
                      WHERE s.sth_fat_uid IN {FaturaBacakSetSql} AND s.sth_iptal = 0)
                   ELSE {StoksuzBacakAgg("COUNT(*)")} END AS satir_sayisi,
                   -- Toplam HEP canlı Mikro kalemlerinden — GetListeAsync ile AYNI kaynak.
                   -- ISNULL(f.toplam_tutar, …) sarmalı YOK: app kaydı dolduğu an başlık DONUYORDU,
                   -- oysa yukarıdaki satir_sayisi ve PDF (Satirlar üzerinden) CANLI okuyor → aynı
                   -- ekranda ""8 kalem + o 8 kalemle tutmayan toplam"" çıkardı; yani bu düzeltmenin
                   -- kapattığı hatanın semptomunun aynısı. Prod'da 41 belgenin 3'ünde ölçüldü
                   -- (TEK26-3635'te 3.247,62 TL sapma).
                   -- cha_meblag da DEĞİL: çok-bacaklı belgede yalnız çıpanın meblağıdır ve prod'da
                   -- 14 belgede Mikro'daki yerinde düzenleme onu kardeşlere kopyalamış (SUM de yanlış).
                   CASE WHEN cha.cha_cinsi = 6 THEN
                   (SELECT ISNULL(SUM(s.sth_tutar
                                   - ISNULL(s.sth_iskonto1,0) - ISNULL(s.sth_iskonto2,0) - ISNULL(s.sth_iskonto3,0)
                                   - ISNULL(s.sth_iskonto4,0) - ISNULL(s.sth_iskonto5,0) - ISNULL(s.sth_iskonto6,0)
                                   + ISNULL(s.sth_vergi,0)), 0)
                      FROM dbo.STOK_HAREKETLERI s
                     WHERE s.sth_fat_uid IN {FaturaBacakSetSql} AND s.sth_iptal = 0)
                   -- Stoksuzda kalem = cha satırının kendisi; tutar KDV DAHİL cha_meblag (stok
                   -- dalındaki formül de vergiyi ekliyor → iki dal aynı anlamda).
                   ELSE ISNULL({StoksuzBacakAgg("SUM(sb.cha_meblag)")}, 0) END AS toplam_tutar,
                   ISNULL(f.durum, N'FIYAT_BEKLIYOR') AS durum,
                   f.fiyatlayan_adi, f.onaylayan_adi, f.gonderen_adi, f.fiyat_t, f.onay_t, f.gonderim_t,
                   CASE WHEN ISNULL(cha.cha_MikroSpecial1, N'') = N'EFR' THEN 1 ELSE 0 END AS efr,
                   -- Son kalem düzenleyeni (bkz. GetListeAsync). MapListe ORTAK olduğu için bu
                   -- kolon burada da projelenmek ZORUNDA — eksikse okuma IndexOutOfRange atar.
                   -- Burada korelasyonlu alt sorgu güvenli: sorgu tek belgeye kilitli, tarih
                   -- aralığı yok (üstteki satir_sayisi/toplam ile aynı gerekçe).
                   (SELECT kv.KULLANICI_UZUN_ADI
                      FROM dbo.STOK_HAREKETLERI s2
                      LEFT JOIN dbo.KULLANICILAR_VIEW kv
                             ON kv.KULLANICI_NO = s2.sth_lastup_user
                     WHERE s2.sth_fat_uid IN {FaturaBacakSetSql} AND s2.sth_iptal = 0
                     ORDER BY s2.sth_lastup_date DESC, s2.sth_Guid DESC
                     OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY) AS mikro_duzenleyen,
                   -- GİB kuyruğu — MapListe ORTAK olduğu için bu iki kolon da burada projelenmek
                   -- ZORUNDA (yukarıdaki mikro_duzenleyen ile aynı gerekçe). İfadeler
                   -- GetListeAsync'inkiyle birebir aynı olmalı; ayrışırsa liste ile kart farklı
                   -- sıra numarası gösterir.
                   (SELECT CASE WHEN q.durum IN (N'SIRADA', N'GONDERILIYOR', N'HATA', N'BELIRSIZ')
                                THEN q.durum END
                      FROM dbo.APP_FATURA_GONDERIM_KUYRUK q
                     WHERE q.seri = cha.cha_evrakno_seri AND q.sira = cha.cha_evrakno_sira)
                   AS gib_kuyruk_durum,
                   (SELECT CASE WHEN q.durum = N'SIRADA' THEN
                               (SELECT COUNT(*) + 1
                                  FROM dbo.APP_FATURA_GONDERIM_KUYRUK o
                                 WHERE o.seri = q.seri AND o.durum = N'SIRADA' AND o.sira < q.sira)
                           END
                      FROM dbo.APP_FATURA_GONDERIM_KUYRUK q
                     WHERE q.seri = cha.cha_evrakno_seri AND q.sira = cha.cha_evrakno_sira)
                   AS gib_kuyruk_sira,
                   -- Belge kimliği eşlemesi (bkz. GetListeAsync ve FaturaKuyrukEslesmesi): kuyruk satırı
                   -- seri+sıra ile bağlı, aynı numarayla yeniden kesilen belgeye eskinin durumu yapışmasın.
                   (SELECT q.cha_uuid
                      FROM dbo.APP_FATURA_GONDERIM_KUYRUK q
                     WHERE q.seri = cha.cha_evrakno_seri AND q.sira = cha.cha_evrakno_sira)
                   AS gib_kuyruk_uuid,
                   cha.cha_uuid AS belge_uuid
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            LEFT JOIN dbo.CARI_HESAPLAR ca ON ca.cari_kod = cha.cha_kod
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som ON som.som_kod = cha.cha_srmrkkodu AND som.som_iptal = 0
            -- ⚠ GEÇMİŞ: 08.09.2026'da bu sorgu 60 sn timeout'a düştü ve fatura kartı BOŞ açıldı;
            -- sebep Mikro API'nin açık bıraktığı transaction (bkz. CariRepository'deki not).
            -- O gün NOLOCK'a çekilmişti; 09.09.2026 kararıyla söküldü. Tekrarlarsa çare RCSI.
            LEFT JOIN dbo.APP_IRSALIYE_FIYATLAMA f ON f.fatura_guid = cha.cha_Guid
            -- AÇILMA KISITI YOK. Eskiden ""gönderilmemiş VEYA app kaydı olan"" idi; app kaydı OLMAYAN
            -- EFR faturası (Mikro'da fiyatlanıp sisteme gönderilmiş) iki dalı da geçemiyordu. Arşiv
            -- listesi artık o faturaları da getirdiğinden (bkz. GetListeAsync/@efrBaslangic) kısıt
            -- kalsaydı liste dolu ama her kart 404 veren ölü uç olurdu. Kısıt zaten VAKUM'du: bir cha
            -- ya EFR'dir ya değildir, ikisinin birleşimi hep true.
            -- Güvenlik bu testte DEĞİL, üç ayrı yerde duruyor ve hepsi yerinde:
            --   • kapsam  : GetDetayAsync → ScopeKontrol(cha_satici_kodu) — plasiyer kapsam dışı belgeyi açamaz,
            --   • okuma   : sistemeGonderildi=true → istemcide duzenlenebilir=false (salt-okunur kağıt),
            --   • yazma   : OnaylaAsync → YazilabilirKosul TÜM bacaklarda EFR/iptal reddeder.
            --
            -- CİNS KÜMESİ = FaturaBaslikArsiv (6 + stoksuz 8/14/15), FaturaBaslikBase DEĞİL. Eski hâli
            -- cinsi=6 dayattığı için BelgeCozAsync(stoksuzDahil:true) masraf faturasını çözse bile
            -- BAŞLIK burada boş dönüyor, GetDetayAsync null veriyor ve uç 404 basıyordu: kullanıcı
            -- arşivde gördüğü masraf faturasını açınca BOŞ EKRAN (başlıksız, kalemsiz, rozeti bir
            -- önceki kağıttan kalma) alıyordu. SELECT'in kendisi zaten stoksuzu biliyor (cha_cinsi=6
            -- dallanmaları + StoksuzBacakAgg) — eksik olan tek şey satırın buraya gelebilmesiydi.
            WHERE cha.cha_Guid = @fat AND {FaturaBaslikArsiv}", conn) { CommandTimeout = 60 };
        // The query refers to @fat, so it must be bound before execution. FatEkle is given the
        // command and the document to do that.
        FatEkle(cmd, belge);
        await using var r = await cmd.ExecuteReaderAsync();
        // A GUID that matches no row, or a row outside the FaturaBaslikArsiv type set, ends here
        // as null.
        if (!await r.ReadAsync()) return null;
        // Only the first row is mapped. The filter is on the document GUID, so one header row is
        // expected.
        return MapListe(r);
    }

    /// <summary>Günlük Fiyat Değişimi — tarihin TÜM belgeleri, seri+sıra SIRALI.</summary>
    public async Task<IReadOnlyList<GunlukFiyatDegisimBelgeDto>> GetGunlukFiyatDegisimAsync(
        DateTime tarih, bool tamErisim, string? temsilciKodlari,
        IReadOnlyList<string>? plasiyerler = null)
    {
        // The scope string is comma-separated: " A1, ,B2" becomes ["A1","B2"]. Null, empty or
        // all-blank input gives an empty list.
        var kodlar = string.IsNullOrEmpty(temsilciKodlari)
            ? new List<string>()
            : temsilciKodlari.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
        // A limited-access caller with no representative codes gets an empty result without a
        // database call. A full-access caller with no codes gets no representative filter at all,
        // meaning every representative.
        if (!tamErisim && kodlar.Count == 0) return Array.Empty<GunlukFiyatDegisimBelgeDto>();

        // A null filter counts as empty, and null or blank entries are dropped. Duplicates are
        // removed case-insensitively, so "ab" and "AB" leave one entry.
        var secilenler = (plasiyerler ?? Array.Empty<string>())
            .Select(p => p?.Trim() ?? string.Empty).Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        await using var conn = await _factory.CreateOpenConnectionAsync();
        // Only the calendar day is kept. It is compared against CAST(cha_tarihi AS date), so any
        // time part of the input has no effect.
        var trGun = tarih.Date;

        var basliklar = new List<GunlukBaslik>();
        var sb = new StringBuilder(@"
            SELECT cha.cha_evrakno_seri AS seri, cha.cha_evrakno_sira AS sira,
                   CAST(cha.cha_tarihi AS date) AS tarih, cha.cha_kod AS cari_kod,
                   ca.cari_unvan1 AS cari_unvan,
                   NULLIF(cha.cha_srmrkkodu, N'') AS srmrk_kodu, som.som_isim AS srmrk_isim,
                   cha.cha_satici_kodu AS satici_kodu,
                   CAST(cha.cha_Guid AS nvarchar(50)) AS fatura_guid,
                   f.id AS fiyatlama_id,
                   ISNULL(f.durum, N'FIYAT_BEKLIYOR') AS durum, f.vade_override_gun,
                   f.fiyatlayan_adi, f.fiyat_t, f.onaylayan_adi, f.onay_t, f.gonderen_adi, f.gonderim_t
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            LEFT JOIN dbo.CARI_HESAPLAR ca ON ca.cari_kod = cha.cha_kod
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som ON som.som_kod = cha.cha_srmrkkodu AND som.som_iptal = 0
            LEFT JOIN dbo.APP_IRSALIYE_FIYATLAMA f ON f.fatura_guid = cha.cha_Guid
            WHERE " + FaturaBaslikBase + " AND CAST(cha.cha_tarihi AS date) = @tarih");
        if (kodlar.Count > 0)
        {
            // One placeholder per code (@pk0, @pk1, …) keeps the values out of the SQL text. The
            // names must match the binding loop below index for index.
            var pk = kodlar.Select((_, i) => $"@pk{i}").ToList();
            // Both sides are compared under Turkish_CI_AI, so case and accent differences in
            // representative codes do not block a match.
            sb.Append($" AND cha.cha_satici_kodu COLLATE Turkish_CI_AI IN ({string.Join(", ", pk.Select(p => p + " COLLATE Turkish_CI_AI"))})");
        }
        if (secilenler.Count > 0)
        {
            // This second IN list is ANDed with the scope list, so the result is their
            // intersection. With scope [A,B] and selection [C], no rows come back.
            var ps = secilenler.Select((_, i) => $"@ps{i}").ToList();
            sb.Append($" AND cha.cha_satici_kodu COLLATE Turkish_CI_AI IN ({string.Join(", ", ps.Select(p => p + " COLLATE Turkish_CI_AI"))})");
        }
        // Rows arrive sorted by series, then sequence number. The returned list keeps that order
        // only if the later stages preserve it.
        sb.Append(" ORDER BY cha.cha_evrakno_seri ASC, cha.cha_evrakno_sira ASC");

        // The timeout comes from AppDamgaToleransSn rather than the fixed 60 seconds used by the
        // header and count queries.
        await using var cmd = new SqlCommand(sb.ToString(), conn) { CommandTimeout = AppDamgaToleransSn };
        cmd.Parameters.AddWithValue("@tarih", trGun);
        // Binds the same indexes used when the placeholders were generated. Reordering either side
        // would pair the wrong codes.
        for (int i = 0; i < kodlar.Count; i++) cmd.Parameters.AddWithValue($"@pk{i}", kodlar[i]);
        for (int i = 0; i < secilenler.Count; i++) cmd.Parameters.AddWithValue($"@ps{i}", secilenler[i]);

        // GunlukBaslikTaraAsync runs the command and returns the header rows for the given day.
        basliklar.AddRange(await GunlukBaslikTaraAsync(cmd, trGun));
        // When no header rows come back, this returns early and the second, per-document stage
        // never runs.
        if (basliklar.Count == 0) return Array.Empty<GunlukFiyatDegisimBelgeDto>();

        // The still-open connection is passed on, so the detail stage reuses it. The connection is
        // disposed only when this method returns.
        return await GunlukBelgeleriAsync(conn, basliklar, _logger);
    }

    /// <summary>Bitirme bildirimi işareti — kullanıcı + gün başına tek kayıt.
    /// Yeni kayıt ⇒ true, zaten var/hata ⇒ false.</summary>
    public async Task<bool> BitirmeBildirimiIsaretleAsync(int kullaniciId, DateTime trGun)
    {
        // Any exception, including one raised while opening the connection, is turned into false.
        // The caller sees the same false for "already marked" and for a failure.
        try
        {
        await using var conn = await _factory.CreateOpenConnectionAsync();
        // The row is inserted only when none exists for the user and day. The method's true result
        // therefore means this call created the mark.
        const string sql = @"IF NOT EXISTS (SELECT 1 FROM dbo.APP_KAGIT_BITIRME_BILDIRIM
                                           WHERE kullanici_id = @k AND gun = @g)
                             INSERT INTO dbo.APP_KAGIT_BITIRME_BILDIRIM (kullanici_id, gun)
                             VALUES (@k, @g)";
        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@k", kullaniciId);
        // The time part is dropped so that all calls on one calendar day check and write the same
        // (user, day) key.
        cmd.Parameters.AddWithValue("@g", trGun.Date);
        // ExecuteNonQueryAsync reports rows affected. That is 1 when the INSERT ran, and no
        // positive count when the IF skipped it, which yields false.
        return await cmd.ExecuteNonQueryAsync() > 0;
        }
        catch { return false; }
    }

    /// <summary>«ONAYLARIM» — TR gününde bu kullanıcının gönderdiği belgeler. PLASİYER KAPSAMI UYGULANMAZ.</summary>
    public async Task<IReadOnlyList<GunlukFiyatDegisimBelgeDto>> GetOnaylarimAsync(DateTime trGun, int kullaniciId)
    {
        // No representative filter is applied here. Selection depends only on the user ID and day
        // bound below.
        await using var conn = await _factory.CreateOpenConnectionAsync();
        DateTime gun = trGun.Date;
        // The query starts from the pricing table and inner-joins the movement rows. Only
        // documents that already have a pricing record can appear, and OnaylarimKosul supplies the
        // user and day condition.
        var sql = @"
            SELECT cha.cha_evrakno_seri AS seri, cha.cha_evrakno_sira AS sira,
                   CAST(cha.cha_tarihi AS date) AS tarih, cha.cha_kod AS cari_kod,
                   ca.cari_unvan1 AS cari_unvan,
                   NULLIF(cha.cha_srmrkkodu, N'') AS srmrk_kodu, som.som_isim AS srmrk_isim,
                   cha.cha_satici_kodu AS satici_kodu,
                   CAST(cha.cha_Guid AS nvarchar(50)) AS fatura_guid,
                   f.id AS fiyatlama_id,
                   ISNULL(f.durum, N'FIYAT_BEKLIYOR') AS durum, f.vade_override_gun,
                   f.fiyatlayan_adi, f.fiyat_t, f.onaylayan_adi, f.onay_t, f.gonderen_adi, f.gonderim_t
            FROM dbo.APP_IRSALIYE_FIYATLAMA f
            INNER JOIN dbo.CARI_HESAP_HAREKETLERI cha ON cha.cha_Guid = f.fatura_guid
            LEFT JOIN dbo.CARI_HESAPLAR ca ON ca.cari_kod = cha.cha_kod
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som ON som.som_kod = cha.cha_srmrkkodu AND som.som_iptal = 0
            WHERE " + FaturaBaslikBase + @" AND " + OnaylarimKosul + @"
            ORDER BY f.gonderim_t ASC, cha.cha_evrakno_seri ASC, cha.cha_evrakno_sira ASC";
        // Results are ordered by send time first, so the list follows the order in which the user
        // sent the documents. Series and sequence number break ties.
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = AppDamgaToleransSn };
        // OnaylarimKosul is spliced into the text and must use these @gun and @kid names for the
        // bindings to apply.
        cmd.Parameters.AddWithValue("@gun", gun);
        cmd.Parameters.AddWithValue("@kid", kullaniciId);
        // Gets the header rows through the same scanner as the daily list, with the day as input.
        // Empty results stop early, just as in the daily path.
        var basliklar = await GunlukBaslikTaraAsync(cmd, gun);
        if (basliklar.Count == 0) return Array.Empty<GunlukFiyatDegisimBelgeDto>();
        return await GunlukBelgeleriAsync(conn, basliklar, _logger);
    }

    /// <summary>Onaylarım sayısı — aynı kapsam/filtre, hafif sayım.
    /// PLASİYER KAPSAMI UYGULANMAZ (GetOnaylarimAsync ile aynı).</summary>
    public async Task<int> GetOnaylarimSayisiAsync(DateTime trGun, int kullaniciId)
    {
        await using var conn = await _factory.CreateOpenConnectionAsync();
        // The user and day condition is written inline here, while the list method splices
        // OnaylarimKosul. The two must be kept equal, or the badge count and the list will differ.
        var sql = @"
            SELECT COUNT(*)
            FROM dbo.APP_IRSALIYE_FIYATLAMA f
            INNER JOIN dbo.CARI_HESAP_HAREKETLERI cha ON cha.cha_Guid = f.fatura_guid
            WHERE " + FaturaBaslikBase + @" AND f.gonderen_id = @kid AND f.gonderim_t IS NOT NULL
              AND CAST(DATEADD(HOUR, 3, f.gonderim_t) AS date) = @gun";
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@gun", trGun.Date);
        cmd.Parameters.AddWithValue("@kid", kullaniciId);
        var sonuc = await cmd.ExecuteScalarAsync();
        // COUNT(*) returns one row, but null or DBNull from the scalar is still mapped to 0 before
        // conversion.
        return sonuc == null || sonuc is DBNull ? 0 : Convert.ToInt32(sonuc);
    }

    /// <summary>Seçilebilir plasiyer listesi — seçili tarihin belgeleri plasiyere göre sayılır,
    /// GetGunlukFiyatDegisimAsync ile AYNI FaturaBaslikBase + tarih koşulu.</summary>
    public async Task<IReadOnlyList<GunlukPlasiyerDto>> GetGunlukPlasiyerlerAsync(
        DateTime tarih, bool tamErisim, string? temsilciKodlari)
    {
        // Uses the same scope parsing and early exit as GetGunlukFiyatDegisimAsync, so both
        // screens see the same set of representatives.
        var kodlar = string.IsNullOrEmpty(temsilciKodlari)
            ? new List<string>()
            : temsilciKodlari.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
        if (!tamErisim && kodlar.Count == 0) return Array.Empty<GunlukPlasiyerDto>();

        await using var conn = await _factory.CreateOpenConnectionAsync();

        // The base and date conditions match the daily document list, so each count equals the
        // number of that day's documents for the representative. Blank representative codes are
        // excluded in SQL.
        var sb = new StringBuilder(@"
            SELECT cha.cha_satici_kodu AS plasiyer, COUNT(*) AS adet
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            WHERE " + FaturaBaslikBase + @" AND CAST(cha.cha_tarihi AS date) = @tarih
              AND ISNULL(cha.cha_satici_kodu, N'') <> N''");
        // Only the caller's scope is applied here, with no selection filter. The list offers every
        // representative within reach so one can be picked.
        if (kodlar.Count > 0)
        {
            var pk = kodlar.Select((_, i) => $"@pk{i}").ToList();
            sb.Append($" AND cha.cha_satici_kodu COLLATE Turkish_CI_AI IN ({string.Join(", ", pk.Select(p => p + " COLLATE Turkish_CI_AI"))})");
        }
        // Grouping uses the column's own collation. Sorting uses Turkish_CI_AS, which orders
        // case-insensitively but keeps accented letters distinct.
        sb.Append(@"
            GROUP BY cha.cha_satici_kodu
            ORDER BY cha.cha_satici_kodu COLLATE Turkish_CI_AS");

        await using var cmd = new SqlCommand(sb.ToString(), conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@tarih", tarih.Date);
        for (int i = 0; i < kodlar.Count; i++) cmd.Parameters.AddWithValue($"@pk{i}", kodlar[i]);

        var sonuc = new List<GunlukPlasiyerDto>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Trims the code read from the row. An entry that ends up empty after trimming is
            // skipped, as a second guard behind the SQL blank check.
            var p = r["plasiyer"]?.ToString()?.Trim();
            if (string.IsNullOrEmpty(p)) continue;
            sonuc.Add(new GunlukPlasiyerDto
            {
                Plasiyer = p,
                FaturaSayisi = Convert.ToInt32(r["adet"]),
            });
        }
        // The list keeps the SQL sort order and is empty when no document that day has a
        // representative code.
        return sonuc;
    }

    /// <summary>Belge anahtarı — seri|sıra|cari.</summary>
    private static string BelgeAnahtar(string? seri, int sira, string? cari)
        => $"{seri?.Trim()}|{sira}|{cari?.Trim()}";
}
