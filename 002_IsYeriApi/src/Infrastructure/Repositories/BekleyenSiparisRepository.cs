/*
 * Lists open order lines from SIPARISLER for the pending-orders page, optionally narrowed to a
 * comma-separated set of salesperson codes and always limited to lines dated on or after a start
 * day. One T-SQL batch does the work in two steps: it first copies the filtered lines into the
 * session temp table #bekleyen with their computed amounts, then joins that small set to customer,
 * address, responsibility-center, stock, user-view, shipped-document and latest-audit-log data,
 * oldest order first. Parameters are bound after the SQL text is built, and each returned row is
 * mapped into a BekleyenSiparisDto with its dates and text fields cleaned up.
 */
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.BekleyenSiparis;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>BekleyenSiparis repo — Admin/bekleyen-siparisler sayfasının SQL implementasyonu.</summary>
public class BekleyenSiparisRepository : IBekleyenSiparisRepository
{
    /// <summary>
    /// Supplies a freshly opened connection for each call; no connection or command is kept between
    /// calls.
    /// </summary>
    private readonly Data.SqlConnectionFactory _connectionFactory;

    public BekleyenSiparisRepository(Data.SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns the open lines as a list that is empty when nothing matches. An empty or null
    /// temsilciKodu means no salesperson filter, and baslangic is cut to a calendar day before it
    /// is compared with sip_tarih.
    /// </summary>
    public async Task<IReadOnlyList<BekleyenSiparisDto>> GetBekleyenSiparislerAsync(
        string temsilciKodu, DateTime baslangic, CancellationToken ct = default)
    {
        // The temp table #bekleyen belongs to this connection's session, so every statement of the
        // batch must run on this one connection; disposing it at the end of the method also drops
        // the table if the batch stops before its DROP.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // temsilciKodu: virgülle ayrılmış plasiyer kodları (sip_satici_kod).
        // Empty/null = no filter. Non-empty = only the listed plasiyer codes.
        var pilotTaslakKodlar = string.IsNullOrEmpty(temsilciKodu)
            ? new List<string>()
            : temsilciKodu.Split(',')
                .Select(k => k.Trim())
                .Where(k => k.Length > 0)
                .ToList();

        // Only SQL fragments from IskontoKademe and SiparisBelgeTipi and the generated names @pk0,
        // @pk1… are spliced into the text; the code values themselves are passed as parameters.
        // For ["A1","B2"] the filter reads IN (@pk0 COLLATE Turkish_CI_AI, @pk1 COLLATE
        // Turkish_CI_AI). kdvOrani is tax over net amount: sip_tutar 1000 with discounts totalling
        // 100 and sip_vergi 180 gives 180/900*100 = 20. acikTutar prorates net plus tax by the
        // undelivered share: with sip_miktar 10 and sip_teslim_miktar 4 it gives (900+180)*6/10 =
        // 648.
        var sql = $@"
            SET NOCOUNT ON;

            -- ===== Adım 1: filtrelenmiş taban küme (SIPARISLER tek tarama → #bekleyen) =====
            -- Aritmetik (iskonto/kdv/açık tutar) yalnız bu filtreli satırlar için hesaplanır.
            SELECT
                sip.sip_evrakno_seri   AS seri,
                sip.sip_evrakno_sira   AS sira,
                sip.sip_satirno        AS satirNo,
                -- Kararlı satır kimliği: istemci aksiyon uçlarına bunu geri gönderir
                -- (satirno Mikro'nun renumber'ıyla kayabiliyor).
                sip.sip_Guid           AS uid,
                sip.sip_tarih          AS tarih,
                sip.sip_belgeno        AS belgeNo,
                sip.sip_musteri_kod    AS cariKodu,
                sip.sip_cari_sormerk   AS srmrkKodu,
                sip.sip_satici_kod     AS plasiyer,
                sip.sip_stok_kod       AS stokKodu,
                sip.sip_miktar         AS miktar,
                sip.sip_teslim_miktar  AS teslimMiktar,
                sip.sip_OnaylayanKulNo AS onaylayanKulNo,
                -- Açık miktar negatif olamaz: bazı kayıtlarda teslim > miktar olabiliyor (manuel düzeltme),
                -- bu durumda açık miktar/tutarı 0'a sabitliyoruz.
                CASE WHEN sip.sip_miktar - sip.sip_teslim_miktar > 0
                     THEN sip.sip_miktar - sip.sip_teslim_miktar
                     ELSE 0 END        AS acikMiktar,
                sip.sip_b_fiyat        AS birimFiyat,
                -- Kademe ifadeleri IskontoKademe'den — teklif detayı okuması da AYNI üreticiyi
                -- kullanır; baz sip_tutar'dır (aşağıdaki kdvOrani/acikTutar paydasıyla aynı).
                {IskontoKademe.SiparisYuzdeSql(0)}        AS iskonto1Oran,
                {IskontoKademe.SiparisYuzdeSql(1)}        AS iskonto2Oran,
                {IskontoKademe.SiparisYuzdeSql(2)}        AS iskonto3Oran,
                {IskontoKademe.SiparisYuzdeSql(3)}        AS iskonto4Oran,
                CASE
                    WHEN (sip.sip_tutar - (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                          + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0))) > 0
                    THEN ROUND(
                            ISNULL(sip.sip_vergi, 0)
                            / (sip.sip_tutar - (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                               + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0)))
                            * 100, 0)
                    ELSE 0
                END                    AS kdvOrani,
                -- ISNULL: herhangi bir iskonto NULL ise tüm açık tutar NULL'a düşüyordu (mali hata).
                -- Negatif kalan miktar 0'a clamp edilir.
                CASE WHEN sip.sip_miktar > 0 AND sip.sip_miktar - sip.sip_teslim_miktar > 0
                     THEN (sip.sip_tutar
                           - (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                              + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0))
                           + ISNULL(sip.sip_vergi, 0))
                          * (sip.sip_miktar - sip.sip_teslim_miktar) / sip.sip_miktar
                     ELSE 0
                END                    AS acikTutar,
                sip.sip_aciklama       AS aciklama
            INTO #bekleyen
            FROM dbo.SIPARISLER sip
            WHERE sip.sip_iptal = 0
              AND {SiparisBelgeTipi.KosulFor("sip")}
              AND sip.sip_hidden = 0
              AND sip.sip_OnaylayanKulNo > 0
              AND sip.sip_kapat_fl = 0
              AND sip.sip_teslim_miktar < sip.sip_miktar
              AND sip.sip_tarih >= @baslangic{(pilotTaslakKodlar.Count > 0
                  ? $"\n              AND sip.sip_satici_kod COLLATE Turkish_CI_AI IN ({string.Join(", ", pilotTaslakKodlar.Select((_, i) => $"@pk{i}").Select(p => $"{p} COLLATE Turkish_CI_AI"))})"
                  : "")};

            -- Context join'leri ve sevk aggregate'inin semi-join'i için (seri, sira) anahtarı.
            CREATE INDEX IX_bekleyen_evrak ON #bekleyen (seri, sira);

            -- ===== Adım 2: context yalnız küçük #bekleyen üzerinde (per-row korelasyon yok) =====
            SELECT
                b.seri,
                b.sira,
                b.satirNo,
                b.uid,
                b.tarih,
                b.belgeNo,
                b.cariKodu,
                c.cari_unvan1       AS cariUnvan,
                adr.adr_il          AS il,
                adr.adr_ilce        AS ilce,
                b.srmrkKodu,
                som.som_isim        AS srmrkIsim,
                b.plasiyer,
                b.stokKodu,
                sto.sto_isim        AS stokIsim,
                sto.sto_birim1_ad   AS birimAdi,
                b.miktar,
                b.teslimMiktar,
                b.acikMiktar,
                b.birimFiyat,
                b.iskonto1Oran,
                b.iskonto2Oran,
                b.iskonto3Oran,
                b.iskonto4Oran,
                b.kdvOrani,
                b.acikTutar,
                b.aciklama,
                -- Evraktaki herhangi bir satır sevk görmüş mü (sip_teslim_miktar > 0). > 0 ise Onay
                -- İptali yapılamaz, sadece Kapat (Mikro paritesi); UI'da rozet + buton disabled için.
                -- Eski per-row EXISTS self-join yerine tek seferlik decorrelated aggregate +
                -- hash join (#bekleyen'deki evraklarla sınırlanmış).
                CASE WHEN sevk.seri IS NOT NULL THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END  AS evrakSevkli,
                -- En son aksiyon (kart rozeti). Öncelik: satır bazlı audit kaydı; yoksa satırın
                -- mevcut sip_OnaylayanKulNo'sundan Mikro adıyla 'onayla' fallback'i (tarih NULL —
                -- onay tarihini tutmuyoruz, UI tarih kısmını gizler). Audit tablosu 2026-05-25'te
                -- kuruldu; öncesi onaylar log'da yok. Orijinal OUTER APPLY + UNION ALL önceliğiyle
                -- birebir; çapraz-DB KULLANICILAR lookup'ı artık per-row değil tek LEFT JOIN.
                CASE WHEN log.aksiyon IS NOT NULL THEN log.aksiyon
                     WHEN u.KULLANICI_NO IS NOT NULL THEN 'onayla'
                     ELSE NULL END  AS sonAksiyon,
                CASE WHEN log.aksiyon IS NOT NULL THEN log.kullanici_adi
                     WHEN u.KULLANICI_NO IS NOT NULL THEN u.KULLANICI_UZUN_ADI
                     ELSE NULL END  AS sonAksiyonKullanici,
                log.olusturma_t     AS sonAksiyonTarih,
                -- Yalnız 'kismi-kapat' kaydında dolu: o işlemde kapatılan miktar. Satırın
                -- kendi sip_miktar'ı bölme sonrası KALAN'ı gösterdiği için kapatılan kısım
                -- audit log dışında hiçbir yerden okunamaz.
                log.kismi_kapatilan AS sonAksiyonKapatilanMiktar
            FROM #bekleyen b
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = b.cariKodu
            -- Carinin fatura adresindeki ilçe (istemci ilçe filtresi). Diğer repolarla (Cari/Teklif/Fatura)
            -- aynı kalıp: fatura adres no eşleşmesi + iptal edilmemiş satır → her cari için en çok 1 satır,
            -- satır çoğaltmaz. adr_adres_no = cari_fatura_adres_no olduğundan grup/agregasyon gerekmez.
            LEFT JOIN dbo.CARI_HESAP_ADRESLERI adr
                   ON adr.adr_cari_kod = c.cari_kod AND adr.adr_adres_no = c.cari_fatura_adres_no AND adr.adr_iptal = 0
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som ON som.som_kod = b.srmrkKodu AND som.som_iptal = 0
            LEFT JOIN dbo.STOKLAR sto     ON sto.sto_kod = b.stokKodu
            -- Onaylayan kullanıcı adı: tek birleşim (satır başına değil). Firma veritabanındaki
            -- KULLANICILAR_VIEW üzerinden — sabit veritabanı adı yazılmaz, görünüm merkezi
            -- tabloyu kendi içinde çözer (gerekçe: AuthTokenRepository'deki not).
            LEFT JOIN dbo.KULLANICILAR_VIEW u ON u.KULLANICI_NO = b.onaylayanKulNo
            -- Sevkli evraklar: dönen kümedeki evraklarla sınırlı tek tarama (decorrelated EXISTS).
            LEFT JOIN (
                SELECT s.sip_evrakno_seri AS seri, s.sip_evrakno_sira AS sira
                FROM dbo.SIPARISLER s
                WHERE s.sip_iptal = 0 AND {SiparisBelgeTipi.KosulFor("s")}
                  AND s.sip_hidden = 0 AND s.sip_teslim_miktar > 0
                  AND EXISTS (SELECT 1 FROM #bekleyen b2 WHERE b2.seri = s.sip_evrakno_seri AND b2.sira = s.sip_evrakno_sira)
                GROUP BY s.sip_evrakno_seri, s.sip_evrakno_sira
            ) sevk ON sevk.seri = b.seri AND sevk.sira = b.sira
            -- Satır bazlı en son audit kaydı — IX_APP_SIPARIS_AKSIYON_LOG_evrak ile kapsanan seek.
            OUTER APPLY (
                SELECT TOP 1 l.aksiyon, l.kullanici_adi, l.olusturma_t, l.kismi_kapatilan
                FROM dbo.APP_SIPARIS_AKSIYON_LOG l
                WHERE l.sip_seri    = b.seri
                  AND l.sip_sira    = b.sira
                  AND l.sip_satirno = b.satirNo
                  -- 'sil' rozeti gösterme: bu satır canlı/aktif; Mikro 'kaydet' churn'ü (satır
                  -- sil+yeniden-ekle) trigger'da bu koordinata sahte 'sil' yazdığı için yanıltıcı.
                  -- 'diger' de gösterme: zaten onaylı satırın onaylayanının değişmesi (yeniden-onay);
                  -- ilk onay ayrı bir 'onayla' kaydında durur → bir önceki gerçek aksiyonu rozetle.
                  AND l.aksiyon NOT IN ('sil', 'diger')
                ORDER BY l.olusturma_t DESC
            ) log
            -- Eski tarihler üstte: en eski sipariş ilk satırda, eşit tarihte küçük evrak sırası önce.
            ORDER BY b.tarih ASC, b.sira ASC, b.satirNo ASC;

            DROP TABLE #bekleyen;";

        await using var cmd = new SqlCommand(sql, conn);
        // Set in seconds; the batch scans SIPARISLER twice and builds an index, so it is given a
        // longer limit than the ADO.NET default of 30.
        cmd.CommandTimeout = 60;

        // Binds the start day that sip_tarih is compared with; NormalizeDate shifts a UTC value to
        // local time before dropping the time part.
        cmd.Parameters.AddWithValue("@baslangic",
            NormalizeDate(baslangic));
        // The parameter names must follow the same zero-based order used when the IN list was
        // written into the SQL, or a placeholder would be left unbound and the command would fail.
        for (var i = 0; i < pilotTaslakKodlar.Count; i++)
        {
            cmd.Parameters.AddWithValue($"@pk{i}", pilotTaslakKodlar[i]);
        }

        var result = new List<BekleyenSiparisDto>();
        // SELECT INTO, CREATE INDEX and DROP produce no result set, so the reader only sees the
        // rows of the step-two SELECT, in its ORDER BY order.
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // #250 hotfix: migration-stale baseline `sip_tarih < '1900-01-01'` filtresi kaçırıyordu.
            // MIN(SQL_DATETIME) sentinel'i FE'da new Date("0001-01-01") → Turkish locale "01.01.0001" yanlış.
            // Geçersiz tarih NULL'a çevrilir, FE "—" gösterir (placeholder key'e fark ettirmez).
            DateTime? tarih = null;
            // A NULL date stays null, and so does any date before the year 1900; for example a
            // stored 1753 value becomes null instead of being sent on.
            if (reader["tarih"] != DBNull.Value)
            {
                var t = Convert.ToDateTime(reader["tarih"]);
                if (t.Year >= 1900) tarih = t;
            }

            // CreatedAtUtc: SQL datetime DateTimeKind.Unspecified döner. Audit pattern Utc kullanıyor —
            // JSON serializer 'Z' suffix eklesin diye burada explicit Kind.Utc'ye çeviriyoruz.
            DateTime? sonAksiyonTarih = null;
            // The audit time is only present when an audit-log row matched; the 'onayla' value
            // taken from the user view has no date, so the column is NULL there.
            if (reader["sonAksiyonTarih"] != DBNull.Value)
            {
                var dt = Convert.ToDateTime(reader["sonAksiyonTarih"]);
                // SpecifyKind only labels the stored value as UTC and does not shift the clock
                // time, so the column must already hold UTC.
                sonAksiyonTarih = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            }

            // For Il, Ilce, SrmrkKodu, SrmrkIsim and BirimAdi the pattern trims the text and turns
            // a blank or missing value into null; StokKodu and StokIsim are trimmed but may stay
            // empty. A NULL evrakSevkli reads as false, and Sira is converted directly, so a NULL
            // there would throw.
            result.Add(new BekleyenSiparisDto
            {
                Seri = reader["seri"]?.ToString(),
                Sira = Convert.ToInt32(reader["sira"]),
                SatirNo = reader.GetInt32OrZero("satirNo"),
                Uid = reader.GetGuidOrNull("uid"),
                Tarih = tarih,
                BelgeNo = reader["belgeNo"]?.ToString(),
                CariKodu = reader["cariKodu"]?.ToString(),
                CariUnvan = reader["cariUnvan"]?.ToString(),
                Il = reader["il"]?.ToString()?.Trim() is { Length: > 0 } v1 ? v1 : null,
                Ilce = reader["ilce"]?.ToString()?.Trim() is { Length: > 0 } v2 ? v2 : null,
                SrmrkKodu = reader["srmrkKodu"]?.ToString()?.Trim() is { Length: > 0 } v3 ? v3 : null,
                SrmrkIsim = reader["srmrkIsim"]?.ToString()?.Trim() is { Length: > 0 } v4 ? v4 : null,
                Plasiyer = reader["plasiyer"]?.ToString(),
                StokKodu = reader["stokKodu"]?.ToString()?.Trim(),
                StokIsim = reader["stokIsim"]?.ToString()?.Trim(),
                BirimAdi = reader["birimAdi"]?.ToString()?.Trim() is { Length: > 0 } v5 ? v5 : null,
                Miktar = reader.GetDecimalOrZero("miktar"),
                TeslimMiktar = reader.GetDecimalOrZero("teslimMiktar"),
                AcikMiktar = reader.GetDecimalOrZero("acikMiktar"),
                BirimFiyat = reader.GetDecimalOrZero("birimFiyat"),
                Iskonto1Oran = reader.GetDecimalOrZero("iskonto1Oran"),
                Iskonto2Oran = reader.GetDecimalOrZero("iskonto2Oran"),
                Iskonto3Oran = reader.GetDecimalOrZero("iskonto3Oran"),
                Iskonto4Oran = reader.GetDecimalOrZero("iskonto4Oran"),
                KdvOrani = reader.GetDecimalOrZero("kdvOrani"),
                AcikTutar = reader.GetDecimalOrZero("acikTutar"),
                Aciklama = reader["aciklama"]?.ToString(),
                EvrakSevkli = reader["evrakSevkli"] != DBNull.Value && Convert.ToBoolean(reader["evrakSevkli"]),
                SonAksiyon = reader["sonAksiyon"]?.ToString(),
                SonAksiyonKullanici = reader["sonAksiyonKullanici"]?.ToString(),
                SonAksiyonTarih = sonAksiyonTarih,
                SonAksiyonKapatilanMiktar = reader.GetDecimalOrNull("sonAksiyonKapatilanMiktar")
            });
        }

        // The list keeps the SQL order: oldest date first, then lower document sequence, then
        // lower line number.
        return result;
    }

    /// <summary>
    /// Reduces a start value to the midnight at the start of its day. A UTC value is first
    /// converted to this server's local time, so a UTC time near midnight can land on the next or
    /// previous local day before the time is dropped; Local and Unspecified values keep their clock
    /// time and only lose the time part.
    /// </summary>
    private static DateTime NormalizeDate(DateTime value)
    {
        var normalized = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        return normalized.Date;
    }
}
