/*
 * Reads and writes invoice pricing data against the accounting tables by building T-SQL text in
 * StringBuilders and running it through SqlCommand. VadeSqlEkle and ChaToplamSqlEkle append
 * guarded UPDATE batches that another part of the class runs inside an ADO.NET transaction. Each
 * batch counts the legs it expects, updates them, and throws if @@ROWCOUNT disagrees.
 * GetListeAsync builds the listing query from status and representative filters and maps each row
 * through MapListe. GetBekleyenSayisiAsync counts the same open statuses with a lighter query.
 * Both read methods parse the comma-separated representative codes the same way and return nothing
 * when access is restricted and no code is given.
 */
using System.Text;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    private static void VadeSqlEkle(StringBuilder sb, List<(string, object)> prm, int? vadeOverride)
    {
        // A null override means no due-date change: nothing is appended and no parameter is added,
        // so the batch stays valid without @chavade.
        if (vadeOverride is not int vade)
            return;

        // @bacak is computed before the UPDATE so that @@ROWCOUNT in the IF still refers to the
        // UPDATE. For example, if 3 legs are counted but only 2 are updated because one became
        // cancelled, 2 <> 3 raises error 51000 and the whole transaction is undone.
        sb.AppendLine($@"
            DECLARE @bacak int = (SELECT COUNT(*) FROM dbo.CARI_HESAP_HAREKETLERI cha
                                   WHERE cha.cha_Guid IN {FaturaBacakSetSql} AND {GonderilmemisKosul});
            UPDATE dbo.CARI_HESAP_HAREKETLERI
                SET cha_vade=@chavade
                WHERE cha_Guid IN {FaturaBacakSetSql}
                  AND cha_iptal = 0
                  AND ISNULL(cha_MikroSpecial1, N'') <> N'EFR';
            -- '= 0' DEĞİL, '<> @bacak'. Mikro'da WHERE guard'lı UPDATE'te 0 satır SESSİZ BAŞARIDIR ve
            -- N bacaklı belgede KISMİ yazım (3 bacaktan 1'i) eski '= 0' testini rahatça geçerdi.
            -- @bacak = 0 dalı ayrıca şart: belge tümden silinmişse '0 <> 0' false döner ve guard geçerdi
            -- (eski '= 0' formunun tek gerçek üstünlüğü buydu, buraya taşındı).
            -- ROLLBACK T-SQL'den YAPILMAZ: transaction'ı ADO.NET (SqlTransaction) yönetiyor, batch'ten
            -- geri almak onu ADO'nun arkasından kapatırdı. XACT_ABORT ON + THROW zaten tüm transaction'ı
            -- geri alır, üstüne C# tarafındaki catch açıkça Rollback çağırır (ikisi de ölçüldü).
            IF @bacak = 0 OR @@ROWCOUNT <> @bacak
                THROW 51000, N'Fatura Mikro''da değişti (bir bacak iptal edildi ya da sisteme gönderildi); vade yazılamadı. Kağıdı yeniden açın.', 1;");
        // The stored value comes from VadeChaDegeri, not from the raw override, so the column
        // format is decided in one place.
        prm.Add(("@chavade", (object)VadeChaDegeri(vade)));
    }

    private static void ChaToplamSqlEkle(StringBuilder sb, bool tevkifatYaz)
    {
        // vergiSet holds the SET assignments and vergiSel holds the matching aggregate columns.
        // Both are built in the same loop, so slot i in one always pairs with v{i} in the other.
        var vergiSet = new StringBuilder();
        var vergiSel = new StringBuilder();
        // Exactly 20 tax slots, cha_vergi1 through cha_vergi20. Each fragment ends with a comma,
        // so the template places the next fixed column (cha_lastup_user, net) straight after the
        // interpolation.
        for (int i = 1; i <= 20; i++)
        {
            // A stock line whose sth_vergi_pntr is 2 and whose sth_vergi is 18 adds 18 to v2.
            // Slots with no matching lines get NULL from SUM and become 0 through ISNULL, so every
            // slot is overwritten.
            vergiSet.Append($"cha_vergi{i} = k.v{i},").AppendLine().Append("                   ");
            vergiSel.Append($"ISNULL(SUM(CASE WHEN s.sth_vergi_pntr = {i} THEN s.sth_vergi END), 0) AS v{i},").AppendLine().Append("                                 ");
        }

        // cha_aratoplam receives the gross line sum before discounts, while cha_meblag uses the
        // discounted net. For example, tutar 1000, discounts 100, tax 180 and withholding 36 give
        // meblag 900 + 180 − 36 = 1044. The withholding column is written only when tevkifatYaz is
        // true, but meblag subtracts k.tevkifat either way.
        sb.AppendLine($@"
            DECLARE @chanow datetime = @simdi;
            DECLARE @cbacak int = (SELECT COUNT(*) FROM dbo.CARI_HESAP_HAREKETLERI cha
                                    WHERE cha.cha_Guid IN {FaturaBacakSetSql} AND {GonderilmemisKosul});
            -- Hedef alias'ı `h`: FaturaBacakSetSql alt sorgusu KENDİ içinde `cha` alias'ı açıyor. İkisi
            -- de `cha` olsaydı iç alias dıştakini GÖLGELER; bugün doğru çalışırdı (alt sorgu
            -- korelasyonsuz) ama alt sorguya bir gün korelasyon eklendiğinde sessizce her bacağı
            -- kendisiyle eşleyip guard'ı etkisizleştirirdi.
            UPDATE h
               SET cha_aratoplam       = k.tutar,
                   {(tevkifatYaz ? "cha_tevkifat_toplam = k.tevkifat," : "")}
                   cha_meblag          = k.net + k.vergi - k.tevkifat,
                   {vergiSet}cha_lastup_user = @mu, cha_lastup_date = @chanow
              FROM dbo.CARI_HESAP_HAREKETLERI h
             CROSS APPLY (SELECT ISNULL(SUM(s.sth_tutar), 0) AS tutar,
                                 ISNULL(SUM(s.sth_vergi), 0) AS vergi,
                                 ISNULL(SUM({TevkifatOrani.SatirTutariSql("s")}), 0) AS tevkifat,
                                 {vergiSel}ISNULL(SUM(s.sth_tutar
                                     - ISNULL(s.sth_iskonto1,0) - ISNULL(s.sth_iskonto2,0) - ISNULL(s.sth_iskonto3,0)
                                     - ISNULL(s.sth_iskonto4,0) - ISNULL(s.sth_iskonto5,0) - ISNULL(s.sth_iskonto6,0)), 0) AS net
                            FROM dbo.STOK_HAREKETLERI s
                           WHERE s.sth_fat_uid = h.cha_Guid AND s.sth_iptal = 0) k
             WHERE h.cha_Guid IN {FaturaBacakSetSql}
               AND h.cha_iptal = 0
               AND ISNULL(h.cha_MikroSpecial1, N'') <> N'EFR';
            IF @cbacak = 0 OR @@ROWCOUNT <> @cbacak
                THROW 51000, N'Fatura Mikro''da değişti (bir bacak iptal edildi ya da sisteme gönderildi); başlık toplamı yazılamadı. Kağıdı yeniden açın.', 1;");
    }

    /// <summary>
    /// Returns the pricing list rows for invoices dated on or after baslangic, filtered by status
    /// keyword and by representative codes.
    /// </summary>
    public async Task<IReadOnlyList<FiyatlamaListeDto>> GetListeAsync(bool tamErisim, string temsilciKodu, DateTime baslangic, string durum)
    {
        // For example, " A1, ,B2 " becomes ["A1","B2"]: each piece is trimmed and empty pieces are
        // dropped. A null or empty string gives an empty list.
        var kodlar = string.IsNullOrEmpty(temsilciKodu)
            ? new List<string>()
            : temsilciKodu.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
        // Without full access, an empty code list returns an empty result without opening a
        // connection. With full access, an empty list simply drops the representative filter
        // further down.
        if (!tamErisim && kodlar.Count == 0)
            return Array.Empty<FiyatlamaListeDto>();

        // The connection is opened before the SQL is built and is disposed when the method exits.
        await using var conn = await _factory.CreateOpenConnectionAsync();

        // The status keywords match case-insensitively here. Any other value is passed unchanged
        // as @durum.
        bool fiyatBekliyor = string.Equals(durum, "FIYAT_BEKLIYOR", StringComparison.OrdinalIgnoreCase);
        bool gonderildi = string.Equals(durum, "GONDERILDI", StringComparison.OrdinalIgnoreCase);
        // The GONDERILDI view uses the archive header filter; every other status uses the normal
        // header filter.
        string baslikFiltre = gonderildi ? FaturaBaslikArsiv : FaturaBaslikFiltre;

        // A fallback aggregate taken from the account movements alone. The SELECT uses it through
        // ISNULL only when the stock-line aggregate k has no row for the document, so documents
        // without stock lines still show a count and a total.
        string stoksuzJoin = @"
            LEFT JOIN (
                SELECT c3.cha_evrakno_seri AS seri, c3.cha_evrakno_sira AS sira, c3.cha_kod AS kod,
                       CAST(c3.cha_tarihi AS date) AS tarih,
                       COUNT(*) AS satir_sayisi, SUM(c3.cha_meblag) AS meblag_toplam
                FROM dbo.CARI_HESAP_HAREKETLERI c3
                WHERE c3.cha_iptal = 0 AND c3.cha_evrak_tip = 63
                  AND c3.cha_cinsi IN (8, 14, 15) AND c3.cha_tarihi >= @baslangic
                GROUP BY c3.cha_evrakno_seri, c3.cha_evrakno_sira, c3.cha_kod, CAST(c3.cha_tarihi AS date)
            ) m ON m.seri = cha.cha_evrakno_seri AND m.sira = cha.cha_evrakno_sira
               AND m.kod  = cha.cha_kod          AND m.tarih = CAST(cha.cha_tarihi AS date)";

        // The main query keys each row on the document header. k, m and gq attach per-document
        // aggregates and queue state, and the status and representative predicates are appended
        // after the WHERE below.
        var sql = new StringBuilder($@"
            SELECT cha.cha_evrakno_seri AS seri, cha.cha_evrakno_sira AS sira,
                   CAST(cha.cha_tarihi AS date) AS tarih, cha.cha_kod AS cari_kod,
                   ca.cari_unvan1 AS cari_unvan,
                   NULLIF(cha.cha_srmrkkodu, N'') AS srmrk_kodu, som.som_isim AS srmrkIsim,
                   cha.cha_satici_kodu AS satici_kodu,
                   {StoksuzSel},
                   ISNULL(k.satir_sayisi, ISNULL(m.satir_sayisi, 0)) AS satir_sayisi,
                   -- Mikro'nun CANLI toplamı. Eskiden ISNULL(f.toplam_tutar, cha.cha_meblag) idi:
                   -- stage dolduğu an Mikro'nun toplamı devre dışı kalıyor, belge Mikro'da
                   -- değiştirilince liste bayat rakam gösteriyordu. Taslak kalkınca bekleyen-toplam
                   -- diye bir sey kalmadi; tek dogruluk kaynagi Mikro.
                   -- cha_meblag DEĞİL, kalemlerden türetilir: çok-bacaklı belgede cha_meblag yalnız
                   -- çıpanın meblağıdır ve prod'da 927 belgenin 14'ünde Mikro'daki yerinde düzenleme
                   -- çıpanın meblağını kardeşlere KOPYALAMIŞ (max sapma 56.303 TL) → SUM da yanlış.
                   ISNULL(k.kalem_toplam, ISNULL(m.meblag_toplam, 0)) AS toplam_tutar,
                   ISNULL(f.durum, N'FIYAT_BEKLIYOR') AS durum,
                   f.fiyatlayan_adi, f.onaylayan_adi, f.gonderen_adi, f.fiyat_t, f.onay_t, f.gonderim_t,
                   CASE WHEN ISNULL(cha.cha_MikroSpecial1, N'') = N'EFR' THEN 1 ELSE 0 END AS efr,
                   -- Mikro'nun KENDİ audit'inden son kalem düzenleyeni — app aktörü olmayan
                   -- (Mikro'da fiyatlanıp gönderilmiş) faturaların tek aktör bilgisi. Ad çözümü
                   -- KULLANICILAR_VIEW ile: firma DB'sinde, çapraz-DB MikroDesktop..KULLANICILAR
                   -- lookup'ına gerek yok (aynı kalıp BildirimRepository'de de kullanılıyor).
                   kv.KULLANICI_UZUN_ADI AS mikro_duzenleyen,
                   -- GİB gönderim kuyruğundaki AÇIK hâl (bkz. FiyatlamaListeDto.GibKuyrukDurum).
                   -- Kapalı hâller (GONDERILDI/VAZGECILDI/IPTAL) NULL'a düşer: ilki zaten EFR
                   -- rozetiyle görünür, diğer ikisi artık bir bekleyiş değildir.
                   CASE WHEN gq.durum IN (N'SIRADA', N'GONDERILIYOR', N'HATA', N'BELIRSIZ')
                        THEN gq.durum END AS gib_kuyruk_durum,
                   -- Sıra sayacı KUYRUK UCUNDAKİ İFADENİN AYNISI (FaturaKuyrukRepository.SatirSel):
                   -- seri içinde, kendinden küçük sıradaki SIRADA satırların sayısı + 1. İki yer
                   -- ayrışırsa liste ""3. sırada"" derken kağıt ""2. sırada"" der.
                   CASE WHEN gq.durum = N'SIRADA' THEN
                       (SELECT COUNT(*) + 1
                          FROM dbo.APP_FATURA_GONDERIM_KUYRUK o
                         WHERE o.seri = gq.seri AND o.durum = N'SIRADA' AND o.sira < gq.sira)
                   END AS gib_kuyruk_sira,
                   -- Kuyruk satırı belgeye seri+sıra ile bağlı, kimlikle DEĞİL: aynı numarayla yeniden
                   -- kesilen belgeye eski belgenin kuyruk durumu yapışırdı. İki uuid MapListe'de
                   -- FaturaKuyrukEslesmesi ile karşılaştırılır (bkz. orası, TEK26-5504).
                   gq.cha_uuid AS gib_kuyruk_uuid,
                   cha.cha_uuid AS belge_uuid
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            LEFT JOIN dbo.CARI_HESAPLAR ca ON ca.cari_kod = cha.cha_kod
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som ON som.som_kod = cha.cha_srmrkkodu AND som.som_iptal = 0
            -- App kaydı ÇIPA GUID'i ile bağlanır, dörtlü ile DEĞİL. Dörtlü ile bağlıyken Mikro bir
            -- faturayı yeniden numaralayınca kayıt ya kaybolur (durum FIYAT_BEKLIYOR'a düşer) ya da
            -- BAŞKA bir faturanın satırına yapışırdı — listede yanlış duruma/aktöre yol açan tam da bu.
            LEFT JOIN dbo.APP_IRSALIYE_FIYATLAMA f ON f.fatura_guid = cha.cha_Guid
            -- Kalem sayısı + toplam evrağın TÜM bacaklarından. Çıpaya kırpmak kullanıcıya ""7 kalem""
            -- gösterip Mikro'da 8 olmasının doğrudan kaynağıydı.
            -- ⚠ SET-BAZLI ÖN-TOPLAMA, satır-başına korelasyonlu alt sorgu / OUTER APPLY DEĞİL: bu
            --   tabloda öncü kolonu cha_evrakno_seri olan indeks YOK (NDX_04 = evrak_tip, seri, sira,
            --   satir_no) → satır-başına form 90 günlük varsayılan pencerede spool'a düşüyor ve
            --   ölçümde 53 ms / 68 bin okuma yerine 1.052 ms / 1,29 milyon okuma yapıyordu.
            --   Bu hâli 90 günde 75 ms / 76 bin okuma, sonuçlar birebir aynı (2.201/2.201 anahtar).
            -- @baslangic alt sorguda da AYNI olmalı; farklı olursa pencere sınırındaki belgelerin
            -- kardeş bacakları eksik toplanır.
            LEFT JOIN (
                SELECT c2.cha_evrakno_seri AS seri, c2.cha_evrakno_sira AS sira, c2.cha_kod AS kod,
                       CAST(c2.cha_tarihi AS date) AS tarih,
                       COUNT(*) AS satir_sayisi,
                       -- Kalemlere EN SON dokunan Mikro kullanıcısı. Ayrı bir ROW_NUMBER geçişi
                       -- YERİNE bu toplamaya gömüldü: bu tabloda ikinci bir tarama açmak yukarıdaki
                       -- indeks notundaki maliyeti tekrarlardı. Hile: tarih + kullanıcı SABİT
                       -- genişlikte birleştirilir (121 = 'yyyy-mm-dd hh:mi:ss.mmm', 23 karakter;
                       -- kullanıcı 5 haneye sol-sıfırlanır) → sözlüksel MAX = kronolojik MAX; sonra
                       -- son 5 hane geri sökülür. Ölçüm: sorgu 64 ms → 111 ms, ek tarama yok.
                       -- sth_lastup_date NULL olan satırlar birleşimi NULL yapar ve MAX onları
                       -- atlar; hepsi NULL ise sonuç NULL → istemcide satır gizlenir.
                       TRY_CAST(RIGHT(MAX(CONVERT(CHAR(23), s.sth_lastup_date, 121)
                                        + RIGHT(CONCAT(N'00000', s.sth_lastup_user), 5)), 5) AS INT) AS son_kul,
                       ISNULL(SUM(s.sth_tutar
                                - ISNULL(s.sth_iskonto1,0) - ISNULL(s.sth_iskonto2,0) - ISNULL(s.sth_iskonto3,0)
                                - ISNULL(s.sth_iskonto4,0) - ISNULL(s.sth_iskonto5,0) - ISNULL(s.sth_iskonto6,0)
                                + ISNULL(s.sth_vergi,0)), 0) AS kalem_toplam
                FROM dbo.CARI_HESAP_HAREKETLERI c2
                INNER JOIN dbo.STOK_HAREKETLERI s
                        ON s.sth_fat_uid = c2.cha_Guid AND s.sth_iptal = 0
                WHERE {ChaBase("c2")} AND c2.cha_tarihi >= @baslangic
                GROUP BY c2.cha_evrakno_seri, c2.cha_evrakno_sira, c2.cha_kod, CAST(c2.cha_tarihi AS date)
            ) k ON k.seri = cha.cha_evrakno_seri AND k.sira = cha.cha_evrakno_sira
               AND k.kod  = cha.cha_kod          AND k.tarih = CAST(cha.cha_tarihi AS date)
            LEFT JOIN dbo.KULLANICILAR_VIEW kv ON kv.KULLANICI_NO = k.son_kul{stoksuzJoin}
            -- Kuyruk satırı belge başına TEKİLDİR (UX_APP_FAT_GK_belge, seri+sira üzerinde unique)
            -- → düz LEFT JOIN yeter, TOP 1 / ORDER BY gerekmez ve satır ÇOĞALTMAZ. Tablo küçük
            -- (bekleyen gönderimlerle sınırlı; 09.09.2026'da 62 satır) ve join tam o tekil indeksin
            -- seek'i — yukarıdaki set-bazlı ön-toplama uyarısı buraya uygulanmaz.
            LEFT JOIN dbo.APP_FATURA_GONDERIM_KUYRUK gq
                   ON gq.seri = cha.cha_evrakno_seri AND gq.sira = cha.cha_evrakno_sira
            WHERE {baslikFiltre} AND cha.cha_tarihi >= @baslangic");

        // Only one status branch applies. FIYAT_BEKLIYOR covers all three open states and binds no
        // @durum.
        if (fiyatBekliyor)
        {
            // A document with no app record counts as FIYAT_BEKLIYOR through the ISNULL, so
            // untouched invoices appear in this open list.
            sql.Append(" AND ISNULL(f.durum, N'FIYAT_BEKLIYOR') IN (N'FIYAT_BEKLIYOR', N'FIYATLANDI', N'ONAYLANDI')");
        }
        else if (gonderildi)
        {
            // GONDERILDI also includes documents flagged EFR in cha_MikroSpecial1 within the last
            // month, even when their app status differs.
            sql.Append(@" AND (ISNULL(f.durum, N'FIYAT_BEKLIYOR') = @durum
                            OR (ISNULL(cha.cha_MikroSpecial1, N'') = N'EFR' AND cha.cha_tarihi >= @efrBaslangic))");
        }
        else if (!string.IsNullOrWhiteSpace(durum))
        {
            // Any other non-blank status is an exact match. A blank status adds no status filter
            // at all.
            sql.Append(" AND ISNULL(f.durum, N'FIYAT_BEKLIYOR') = @durum");
        }

        // Only the parameter names are placed in the SQL text; the code values themselves are
        // bound as @pk0, @pk1 and so on.
        if (kodlar.Count > 0)
        {
            var paramAdlari = kodlar.Select((_, i) => $"@pk{i}").ToList();
            // Turkish_CI_AI is applied to both sides, so codes match regardless of case or
            // accents.
            sql.Append($" AND cha.cha_satici_kodu COLLATE Turkish_CI_AI IN ({string.Join(", ", paramAdlari.Select(p => p + " COLLATE Turkish_CI_AI"))})");
        }

        // Rows are returned in series order, then by number within each series.
        sql.Append(" ORDER BY cha.cha_evrakno_seri ASC, cha.cha_evrakno_sira ASC");

        // A 60-second timeout is set for this query.
        using var cmd = new SqlCommand(sql.ToString(), conn) { CommandTimeout = 60 };
        // .Date truncates the start to midnight. The same @baslangic also bounds the k and m
        // subqueries, which keeps the outer and inner windows aligned.
        cmd.Parameters.AddWithValue("@baslangic", baslangic.Date);
        // This mirrors the branches above: @durum is bound exactly when the SQL contains it, which
        // is the GONDERILDI case or a non-blank other status.
        if (!fiyatBekliyor && !string.IsNullOrWhiteSpace(durum))
            cmd.Parameters.AddWithValue("@durum", durum);
        // The window is one month back from the server's local date, independent of baslangic.
        if (gonderildi)
            cmd.Parameters.AddWithValue("@efrBaslangic", DateTime.Today.AddMonths(-1));
        // The index i matches the names generated above, so @pk{i} always carries kodlar[i].
        for (int i = 0; i < kodlar.Count; i++)
            cmd.Parameters.AddWithValue($"@pk{i}", kodlar[i]);

        // Rows are mapped one by one in query order. An empty result returns an empty list.
        using var r = await cmd.ExecuteReaderAsync();
        var list = new List<FiyatlamaListeDto>();
        while (await r.ReadAsync())
            list.Add(MapListe(r));
        return list;
    }

    /// <summary>
    /// Converts one reader row into a list DTO. It trims text fields and applies the queue-identity
    /// check before exposing any queue data.
    /// </summary>
    private static FiyatlamaListeDto MapListe(SqlDataReader r)
    {
        // Tarih stays null for DBNull and for any year before 1900.
        DateTime? tarih = null;
        if (r["tarih"] != DBNull.Value)
        {
            var t = Convert.ToDateTime(r["tarih"]);
            if (t.Year >= 1900)
                tarih = t;
        }

        // The queue row is joined by series and number only. BelgeninMi compares its uuid with the
        // document's uuid, and without a match the queue state and position are left null.
        Guid? kuyrukUuid = r["gib_kuyruk_uuid"] is Guid g ? g : null;
        bool kuyrukEslesir = FaturaKuyrukEslesmesi.BelgeninMi(
            kuyrukUuid,
            r["belge_uuid"] == DBNull.Value ? null : r["belge_uuid"]?.ToString());

        // Cost centre, its name, representative and last editor turn empty strings into null. The
        // actor name fields keep whatever trimmed text they hold.
        return new FiyatlamaListeDto
        {
            Seri = r["seri"]?.ToString()?.Trim(),
            Sira = r.GetInt32OrZero("sira"),
            Tarih = tarih,
            CariKodu = r["cari_kod"]?.ToString()?.Trim(),
            CariUnvan = r["cari_unvan"]?.ToString()?.Trim(),
            SrmrkKodu = r["srmrk_kodu"]?.ToString()?.Trim() is { Length: > 0 } srmrk ? srmrk : null,
            SrmrkIsim = r["srmrkIsim"]?.ToString()?.Trim() is { Length: > 0 } srmrkIsim ? srmrkIsim : null,
            Plasiyer = r["satici_kodu"]?.ToString()?.Trim() is { Length: > 0 } plasiyer ? plasiyer : null,
            SatirSayisi = r.GetInt32OrZero("satir_sayisi"),
            ToplamTutar = r.GetDecimalOrZero("toplam_tutar"),
            Durum = r["durum"]?.ToString()?.Trim() ?? "FIYAT_BEKLIYOR",
            FiyatlayanAdi = r["fiyatlayan_adi"]?.ToString()?.Trim(),
            OnaylayanAdi = r["onaylayan_adi"]?.ToString()?.Trim(),
            GonderenAdi = r["gonderen_adi"]?.ToString()?.Trim(),
            SistemeGonderildi = r["efr"] != DBNull.Value && Convert.ToInt32(r["efr"]) == 1,
            Stoksuz = r["stoksuz"] != DBNull.Value && Convert.ToInt32(r["stoksuz"]) == 1,
            GibKuyrukDurum = kuyrukEslesir && r["gib_kuyruk_durum"]?.ToString()?.Trim() is { Length: > 0 } kuyrukDurum
                ? kuyrukDurum
                : null,
            GibKuyrukSira = kuyrukEslesir && r["gib_kuyruk_sira"] != DBNull.Value
                ? Convert.ToInt32(r["gib_kuyruk_sira"])
                : null,
            MikroDuzenleyen = r["mikro_duzenleyen"]?.ToString()?.Trim() is { Length: > 0 } duzenleyen ? duzenleyen : null,
            FiyatT = UtcOrNull(r["fiyat_t"]),
            OnayT = UtcOrNull(r["onay_t"]),
            GonderimT = UtcOrNull(r["gonderim_t"]),
        };
    }

    /// <summary>
    /// SpecifyKind only labels the value as UTC and does not convert it. A stored 14:30 stays 14:30
    /// with Kind set to Utc.
    /// </summary>
    private static DateTime? UtcOrNull(object v) =>
        v != DBNull.Value ? DateTime.SpecifyKind(Convert.ToDateTime(v), DateTimeKind.Utc) : null;

    /// <summary>
    /// Counts the open-status invoices for the same representative scope as the list. It returns a
    /// number without loading any rows.
    /// </summary>
    public async Task<int> GetBekleyenSayisiAsync(bool tamErisim, string temsilciKodu, DateTime baslangic)
    {
        // The code parsing and the access gate below are the same as in GetListeAsync, so the
        // count and the list agree on scope.
        var kodlar = string.IsNullOrEmpty(temsilciKodu)
            ? new List<string>()
            : temsilciKodu.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
        if (!tamErisim && kodlar.Count == 0)
            return 0;

        await using var conn = await _factory.CreateOpenConnectionAsync();

        // This uses the same open-status set as the FIYAT_BEKLIYOR list branch but skips the
        // aggregate joins, which do not change the number of header rows.
        var sql = new StringBuilder(@"
            SELECT COUNT(*)
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            LEFT JOIN dbo.APP_IRSALIYE_FIYATLAMA f ON f.fatura_guid = cha.cha_Guid
            WHERE " + FaturaBaslikFiltre + @" AND cha.cha_tarihi >= @baslangic
              AND ISNULL(f.durum, N'FIYAT_BEKLIYOR') IN (N'FIYAT_BEKLIYOR', N'FIYATLANDI', N'ONAYLANDI')");

        // The same collation-insensitive, parameterised representative filter as in the list
        // query.
        if (kodlar.Count > 0)
        {
            var paramAdlari = kodlar.Select((_, i) => $"@pk{i}").ToList();
            sql.Append($" AND cha.cha_satici_kodu COLLATE Turkish_CI_AI IN ({string.Join(", ", paramAdlari.Select(p => p + " COLLATE Turkish_CI_AI"))})");
        }

        // @baslangic is truncated to the day, just as in the list query.
        using var cmd = new SqlCommand(sql.ToString(), conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@baslangic", baslangic.Date);
        for (int i = 0; i < kodlar.Count; i++)
            cmd.Parameters.AddWithValue($"@pk{i}", kodlar[i]);

        var sonuc = await cmd.ExecuteScalarAsync();
        // A null or DBNull scalar is reported as 0 pending invoices.
        return sonuc is null or DBNull ? 0 : Convert.ToInt32(sonuc);
    }
}
