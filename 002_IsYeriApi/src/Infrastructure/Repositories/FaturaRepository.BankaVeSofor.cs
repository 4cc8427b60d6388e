/*
 * Holds a shared SQL SELECT/FROM text that reads non-cancelled stock movement rows joined to stock
 * cards. From each row it derives discount totals, net amount, VAT rate and amount, a gross total
 * and an image version stamp. The file also has a bank account reader and static helpers that turn
 * raw ADO.NET values into trimmed strings, dates or a driver DTO. The SQL text already ends in a
 * WHERE clause, so any query built on it must add further conditions with AND. The VAT rate is
 * worked back as ROUND(vergi / net * 100, 0), so a net of 200 with tax 36 gives 18, and it falls
 * back to 0 when the net is not positive. The helpers share no state, and BankaHesaplariniCozAsync
 * opens and disposes its own connection on every call.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Auth;
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Contracts.Cari;
using IsYeriApi.Contracts.Stok;
using IsYeriApi.Contracts.Teklif;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using BCrypt.Net;

namespace IsYeriApi.Infrastructure.Repositories
{
    public partial class FaturaRepository : IFaturaRepository
    {
        /// <summary>
        /// Tüm üst/satır sorgularında kullanılan ortak SELECT ve FROM sabiti.
        /// </summary>
        private static readonly string FaturaSatirSelectFrom = $@"
            SELECT
                sth.sth_Guid                AS satirGuid,
                sth.sth_fat_uid             AS faturaGuid,
                CASE WHEN sth.sth_sip_uid != CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier)
                     THEN CAST(sth.sth_sip_uid AS NVARCHAR(50)) ELSE NULL END AS siparisUid,
                sth.sth_evrakno_seri        AS seri,
                sth.sth_evrakno_sira        AS sira,
                sth.sth_satirno             AS satirNo,
                sth.sth_evraktip            AS evrakTip,
                sth.sth_stok_kod            AS stokKodu,
                st.sto_isim                 AS isim,
                sth.sth_miktar              AS miktar,
                -- Birim adı her zaman birim 1 (sto_birim1_ad). İrsaliye palet/koli vb.
                -- ile kesilmiş olsa bile gösterimde birim 1 kullanılır.
                st.sto_birim1_ad            AS birim,
                sth.sth_birimfiyat          AS birimFiyat,
                sth.sth_tutar               AS brutTutar,
                ISNULL(sth.sth_iskonto1, 0) AS iskonto1Tutar,
                ISNULL(sth.sth_iskonto2, 0) AS iskonto2Tutar,
                ISNULL(sth.sth_iskonto3, 0) AS iskonto3Tutar,
                ISNULL(sth.sth_iskonto4, 0) AS iskonto4Tutar,
                ISNULL(sth.sth_iskonto5, 0) AS iskonto5Tutar,
                ISNULL(sth.sth_iskonto6, 0) AS iskonto6Tutar,
                -- ISNULL koruması: tek bir iskonto NULL ise tüm satır 0/NULL'a düşer
                -- ve fatura toplamı eksik hesaplanır (mali hata).
                (ISNULL(sth.sth_iskonto1, 0) + ISNULL(sth.sth_iskonto2, 0) + ISNULL(sth.sth_iskonto3, 0)
                 + ISNULL(sth.sth_iskonto4, 0) + ISNULL(sth.sth_iskonto5, 0) + ISNULL(sth.sth_iskonto6, 0))
                                            AS iskontoToplamTutar,
                sth.sth_tutar
                 - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)
                 - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)
                                            AS netTutar,
                -- Kademe ifadeleri IskontoKademe'den; baz = ROUND(bf*miktar,2) = Mikro'nun
                -- sth_tutar'a yazdığı değer (fiyatlama ekranıyla AYNI baz → sahte diff yok).
                {IskontoKademe.StokHareketYuzdeSql(0)} AS iskonto1Oran,
                {IskontoKademe.StokHareketYuzdeSql(1)} AS iskonto2Oran,
                {IskontoKademe.StokHareketYuzdeSql(2)} AS iskonto3Oran,
                {IskontoKademe.StokHareketYuzdeSql(3)} AS iskonto4Oran,
                sth.sth_masraf1             AS masraf1,
                sth.sth_masraf2             AS masraf2,
                sth.sth_masraf3             AS masraf3,
                sth.sth_masraf4             AS masraf4,
                sth.sth_belge_no            AS belgeNo,
                sth.sth_cins                AS hareketCinsi,
                sth.sth_tarih               AS tarih,
                sth.sth_cari_kodu           AS cariKodu,
                sth.sth_giris_depo_no       AS girisDepoNo,
                sth.sth_cikis_depo_no       AS cikisDepoNo,
                sth.sth_har_doviz_cinsi     AS dovizCinsi,
                sth.sth_har_doviz_kuru      AS dovizKuru,
                sth.sth_plasiyer_kodu       AS plasiyerKodu,
                CASE
                    WHEN (sth.sth_tutar - (ISNULL(sth.sth_iskonto1, 0) + ISNULL(sth.sth_iskonto2, 0) + ISNULL(sth.sth_iskonto3, 0)
                          + ISNULL(sth.sth_iskonto4, 0) + ISNULL(sth.sth_iskonto5, 0) + ISNULL(sth.sth_iskonto6, 0))) > 0
                    THEN ROUND(
                            ISNULL(sth.sth_vergi, 0)
                            / (sth.sth_tutar - (ISNULL(sth.sth_iskonto1, 0) + ISNULL(sth.sth_iskonto2, 0) + ISNULL(sth.sth_iskonto3, 0)
                               + ISNULL(sth.sth_iskonto4, 0) + ISNULL(sth.sth_iskonto5, 0) + ISNULL(sth.sth_iskonto6, 0)))
                            * 100, 0)
                    ELSE 0
                END                         AS kdvOrani,
                ISNULL(sth.sth_vergi, 0)    AS kdvTutar,
                ISNULL(sth.sth_Tevkifat_turu, 0) AS tevkifatTuru,
                sth.sth_tutar
                 - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)
                 - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)
                 + ISNULL(sth.sth_vergi, 0) AS genelTutar,
                sth.sth_aciklama            AS aciklama,
                -- ⚠ FİYAT LİSTESİ BURADA OKUNMAZ. sth_fiyat_liste_no cariye bağlı listenin
                -- (cari_satis_fk) satıra kopyasıdır, satırın fiyatının GERÇEKTE geldiği liste
                -- değil: satışta hep 1 'SATIŞ FİYATI', alışta 1000 'ALIŞ FİYATI' çıkar. Liste adı
                -- beyaz kağıtla AYNI kuralla (brüt birim fiyat ↔ güncel liste fiyatı, kuruşu
                -- kuruşuna) çözülür — bkz. FiyatListeEslestirici / FiyatListeleriniIsleAsync.
                ''                          AS vergiKodu,
                -- Stok resminin SÜRÜM DAMGASI (resim yoksa NULL). İstemci bunu resim URL'ine
                -- koyar; Mikro'da resim değişince damga → URL → istemci önbelleği tazelenir
                -- (gerekçe FaturaSatirDto.ResimDamga'da). Kaynak mye_ImageData TableID=13.
                --   • DATALENGTH blob'u OKUMAZ: Data `image` tipinde (LOB), satır içinde
                --     yalnız işaretçi durur. Ölçüm (26.08.2026, canlı): 99.023 satırlık bir
                --     yıllık sorguda temel 202 ms, damgalı 163-248 ms — fark gürültünün içinde.
                --   • Tek indeks NDX_mye_ImageData_00 CLUSTERED (TableID, Record_uid, ImageID)
                --     → seek; ORDER BY ImageID indeksin kendi sırası, ek sıralama yok.
                --   • `Data IS NOT NULL` süzgeci GetStokResimleriAsync ile PARİTE: damga 'var'
                --     derken indirmenin boş dönmesi istemcide kırık resim yer tutardı.
                --   • st LEFT JOIN'dir: kart çözülemezse sto_Guid NULL → damga NULL (fail-closed).
                (SELECT TOP 1 CAST(mi.ImageID AS varchar(11)) + '-' + CAST(DATALENGTH(mi.Data) AS varchar(20))
                 FROM dbo.mye_ImageData mi
                 WHERE mi.TableID = 13 AND mi.Record_uid = st.sto_Guid AND mi.Data IS NOT NULL
                 ORDER BY mi.ImageID) AS resimDamga
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.STOKLAR st ON st.sto_kod = sth.sth_stok_kod
            WHERE sth.sth_iptal = 0";

        /// <summary>
        /// İptal edilmemiş ve hesap numarası dolu banka hesaplarını banka adına göre okur.
        /// Para birimi her hesap için TRY olarak döner.
        /// </summary>
        private async Task<List<BankaHesabiDetayDto>> BankaHesaplariniCozAsync()
        {
            // Each call gets a fresh open connection from the factory, and await using disposes it
            // when the method returns. The bank lookup is therefore not tied to any connection the
            // caller may already hold.
            await using SqlConnection bankaConn = await _connectionFactory.CreateOpenConnectionAsync();
            // The filter wraps ban_hesapno in ISNULL and trims it, so accounts whose number is
            // NULL, empty or only spaces are dropped. Ordering by ban_ismi returns the banks
            // sorted by name.
            using var bankaCmd = new SqlCommand(@"
                SELECT
                    ban_ismi    AS bankaAdi,
                    ban_sube    AS subeAdi,
                    ban_hesapno AS iban
                FROM dbo.BANKALAR
                WHERE ban_iptal = 0
                  AND LTRIM(RTRIM(ISNULL(ban_hesapno, ''))) <> ''
                ORDER BY ban_ismi", bankaConn);

            // When no account passes the filter, the method returns this empty list rather than
            // null.
            var bankalar = new List<BankaHesabiDetayDto>();
            // The reader is declared after the connection, so it is disposed first when the method
            // exits.
            using var rb = await bankaCmd.ExecuteReaderAsync();
            // Each row read from the reader becomes one DTO, in the SQL sort order.
            while (await rb.ReadAsync())
            {
                // The indexer returns DBNull rather than null for a NULL column, and
                // DBNull.ToString() gives an empty string, so a NULL branch name comes back as ""
                // and not null. ParaBirimi is fixed to TRY whatever the account holds.
                bankalar.Add(new BankaHesabiDetayDto
                {
                    BankaAdi = rb["bankaAdi"]?.ToString(),
                    SubeAdi = rb["subeAdi"]?.ToString(),
                    Iban = rb["iban"]?.ToString(),
                    ParaBirimi = "TRY"
                });
            }
            // The list is built in full before the reader and connection are released.
            return bankalar;
        }

        /// <summary>
        /// SQL'den gelen ham değeri TC/pasaport kimlik alanı olarak anlamlı mı diye sınar.
        /// Boş değer ve "0" (eski kartlarda dolgu) elenir.
        /// </summary>
        internal static string? KimlikAl(object v)
        {
            // DBNull is checked first and maps to null. Any other value is converted and trimmed,
            // so " 12345 " becomes "12345".
            var s = v == DBNull.Value ? null : v.ToString()?.Trim();
            // The check runs after trimming, so an empty value, blanks only, "0" and " 0 " all
            // return null. Any other text is returned as the identity value.
            return !string.IsNullOrEmpty(s) && s != "0" ? s : null;
        }

        /// <summary>
        /// Takes name parts and identity numbers that have already been cleaned, for example by
        /// KimlikAl and KesinMetin, and wraps them in one DTO.
        /// </summary>
        internal static SoforDto? SoforDtoYap(string? adi, string? soyadi, string? tckn, string? pasaport)
        {
            // All four fields are copied as given, and no trimming happens here.
            var s = new SoforDto
            {
                Adi = adi,
                Soyadi = soyadi,
                Tckn = tckn,
                Pasaport = pasaport,
            };
            // When the DTO reports IsEmpty, the caller gets null instead of an object with nothing
            // in it. A missing driver can then be tested with a single null check.
            return s.IsEmpty ? null : s;
        }

        /// <summary>Değeri kırpılmış metne çevirir; boş kalırsa null döner.</summary>
        internal static string? KesinMetin(object? deger)
        {
            // Null input becomes an empty string before trimming, and DBNull also converts to an
            // empty string. Both therefore end up as null on the next line, as does "   ".
            var s = (deger?.ToString() ?? string.Empty).Trim();
            // Only a non-empty trimmed result is returned. " ABC " gives "ABC".
            return s.Length > 0 ? s : null;
        }

        /// <summary>
        /// Turns a raw column value into a nullable date and treats very old values as no date at
        /// all.
        /// </summary>
        internal static DateTime? TarihAl(object? v)
        {
            // Both a C# null and a database NULL mean no date.
            if (v is null || v == DBNull.Value) return null;
            // Convert.ToDateTime also parses strings, and it throws if the value cannot be
            // converted to a date.
            var d = Convert.ToDateTime(v);
            // Any year before 1900 is returned as null. A stored 1899-12-30 therefore reaches
            // callers as no date, while 1900-01-01 passes through unchanged.
            return d.Year < 1900 ? null : d;
        }
    }

}
