/*
 * Builds a per-plasiyer monthly report of net sales, collections by payment kind and group targets
 * from SQL Server, plus two drill-down lists (sales documents and collection receipts) for a
 * single code, and writes monthly targets. Each read method opens its own connection from the
 * factory and first resolves which plasiyer codes the caller may see from APP_KULLANICILAR: no
 * restriction for a blank user name or an exempt role, otherwise the comma-separated temsilci_kodu
 * list. Every date range goes through NormalizeDate and becomes [start day, day after end day).
 * The drill-down queries repeat the report's filters so that their rows add up to the report's
 * figures.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Plasiyer;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using System.Data;

namespace IsYeriApi.Infrastructure.Repositories;

public class PlasiyerRepository : IPlasiyerRepository
{
    /// <summary>
    /// Supplies already-opened connections; every method opens its own and disposes it when the
    /// method returns, so no connection is shared between calls.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;

    public PlasiyerRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    // Plasiyer hedefleri APP_PLASIYER_HEDEFLERI'nden (aylık)
    //
    // Grup sistemi:
    //  - APP_PLASIYER_GRUPLARI'ndan plasiyer → grup lider eşlemesi okunur
    //  - Gruptaki tüm üyeler kendi tahsilatlarını gösterir
    //  - Grup hedefi sadece lider satırında dolu gelir
    //  - Kalan = lider hedefi - tüm grup üyelerinin toplam tahsilatı
    public async Task<IReadOnlyList<PlasiyerTahsilatRaporuDto>> GetTahsilatRaporuAsync(
        DateTime baslangic,
        DateTime bitis,
        string? kullaniciAdi)
     {
         // The same open connection serves the user lookup and the report query, one after the
         // other.
         await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Null means no filtering. It stays null when no user name is given or the role is exempt;
        // otherwise it holds the codes the user may see.
        List<string>? izinliKodlar = null;

        // Same rules as GetIzinliKodlarAsync, written inline: a blank user name leaves the report
        // unfiltered.
        if (!string.IsNullOrWhiteSpace(kullaniciAdi))
        {
            // Kullanıcının rolü ve temsilci_kodu'nu çek
            await using var userCmd = new SqlCommand(
                "SELECT rol, temsilci_kodu FROM APP_KULLANICILAR WHERE kullanici_adi = @k AND aktif = 1", conn);
            userCmd.Parameters.AddWithValue("@k", kullaniciAdi);
            await using var userReader = await userCmd.ExecuteReaderAsync();

            // No active user with this name returns an empty report before the heavy query runs,
            // with the same effect as the helper's empty list.
            if (!await userReader.ReadAsync())
                return Array.Empty<PlasiyerTahsilatRaporuDto>();

            var rol = userReader["rol"]?.ToString();
            var temsilciKodu = userReader["temsilci_kodu"]?.ToString() ?? "";
            // The reader is closed before the next command runs on this connection, because an
            // open reader blocks further commands on it unless multiple active result sets are
            // enabled.
            await userReader.CloseAsync();

            // yonetici ise izin kontrolü yok, filtresiz döner
            if (!YoneticiMuafiyeti(rol))
            {
                // Example: "P01, P02 ,,P03" yields ["P01","P02","P03"]. An empty temsilci_kodu
                // yields an empty list, so the final filter removes every row.
                izinliKodlar = temsilciKodu
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();
            }
        }

         // Every code comparison uses Turkish_CI_AI, so codes that differ only in case or accents
         // count as one plasiyer. A line's net amount is sth_tutar minus the six discounts plus
         // tax, with NULL parts counted as zero. Plasiyerler unions codes that have sales,
         // collections or a target for the start date's month, and UNION removes duplicates.
         // Example: leader L has a nakit_kk target of 1000, L collects 100 cash and member M
         // collects 300 cash and 200 card. The group total is 600, so L's row shows kalan 400,
         // while M's row shows target 0, kalan 0 and grup_kodu L. mail_order is left out of the
         // group sums because it is already part of kredi_karti.
         await using var cmd = new SqlCommand(@"
            -- NET SATIŞ = satış − satış iadesi. İki bacak, çünkü İADE AYRI BİR evraktip DEĞİL,
            -- ortogonal bir bayraktır (sth_normal_iade) ve iade satırının tutarı POZİTİF durur.
            --
            -- Eski hâli yalnız `sth_evraktip IN (1,4)` süzüyordu → tedarikçiye yapılan ALIŞ
            -- iadeleri (çıkış + iade) net satışa ARTI yazılıyordu; buna karşılık müşterinin
            -- yaptığı gerçek satış iadeleri (giriş + iade) hiç düşülmüyordu. Nisan 2023 /
            -- KEMAL ARSLAN'da 11.177.930,89 yerine 3.850.741,94 olması gerekiyordu (%190).
            --
            -- YÖN AYIRICI CARİ KODUDUR, sth_tip DEĞİL: iade satırında sth_tip malın FİZİKSEL
            -- yönünü gösterir, ekonomik yönü değil ve azınlık ters vakalar var (yılda ~95+52
            -- satır). 120* = müşteri (satış iadesi), 320* = tedarikçi (alış iadesi, satışla
            -- ilgisi yok → tamamen dışarıda).
            WITH Satis AS (
                SELECT plasiyer_kodu, SUM(net_satis_tutari) AS net_satis_tutari
                FROM (
                    -- (+) satış
                    SELECT
                        sth_plasiyer_kodu COLLATE Turkish_CI_AI AS plasiyer_kodu,
                        SUM(
                            sth_tutar
                            - ISNULL(sth_iskonto1, 0) - ISNULL(sth_iskonto2, 0) - ISNULL(sth_iskonto3, 0)
                            - ISNULL(sth_iskonto4, 0) - ISNULL(sth_iskonto5, 0) - ISNULL(sth_iskonto6, 0)
                            + ISNULL(sth_vergi, 0)
                        ) AS net_satis_tutari
                    FROM dbo.STOK_HAREKETLERI
                    WHERE sth_iptal    = 0
                      AND sth_tip      = 1
                      AND sth_evraktip IN (1, 4)
                      AND ISNULL(sth_normal_iade, 0) = 0
                      AND sth_tarih >= @baslangic
                      AND sth_tarih <  @bitisExclusive
                      AND ISNULL(sth_plasiyer_kodu, '') <> ''
                    GROUP BY sth_plasiyer_kodu

                    UNION ALL

                    -- (±) müşteri satış iadesi (−) ve o iadenin iptali (+).
                    -- İşARET SATIR BAZINDA: sth_tip=0 mal içeri = iade; sth_tip=1 mal dışarı =
                    -- iadenin iptali. Belge düzeyinde değil satır düzeyinde uygulanır ki karışık
                    -- bir evrak da doğru toplansın.
                    SELECT
                        sth_plasiyer_kodu COLLATE Turkish_CI_AI AS plasiyer_kodu,
                        SUM(
                            CASE WHEN sth_tip = 0 THEN -1 ELSE 1 END *
                            (
                                sth_tutar
                                - ISNULL(sth_iskonto1, 0) - ISNULL(sth_iskonto2, 0) - ISNULL(sth_iskonto3, 0)
                                - ISNULL(sth_iskonto4, 0) - ISNULL(sth_iskonto5, 0) - ISNULL(sth_iskonto6, 0)
                                + ISNULL(sth_vergi, 0)
                            )
                        ) AS net_satis_tutari
                    FROM dbo.STOK_HAREKETLERI
                    WHERE sth_iptal    = 0
                      AND ISNULL(sth_normal_iade, 0) = 1
                      AND sth_cari_kodu LIKE '120%'
                      -- Ticari iade evrakları: depo fişi iadeleri (12/0) buraya girmez.
                      AND sth_evraktip IN (1, 3, 4, 13, 16)
                      AND sth_tarih >= @baslangic
                      AND sth_tarih <  @bitisExclusive
                      AND ISNULL(sth_plasiyer_kodu, '') <> ''
                    GROUP BY sth_plasiyer_kodu
                ) bacak
                GROUP BY plasiyer_kodu
            ),
            Tahsilat AS (
                SELECT
                    cha_satici_kodu COLLATE Turkish_CI_AI AS plasiyer_kodu,
                    SUM(CASE WHEN cha_cinsi = 0  THEN cha_meblag ELSE 0 END) AS nakit_tahsilat,
                    SUM(CASE WHEN cha_cinsi = 19 THEN cha_meblag ELSE 0 END) AS kredi_karti,
                    -- Başka firma mail order: kredi kartı satırı ama kasa(banka) kodu '---' (cari de '---').
                    -- kredi_karti'nın ALT KÜMESİ (ondan düşülmez); istemci K.Kartı sütununu ikiye böler.
                    SUM(CASE WHEN cha_cinsi = 19 AND ISNULL(cha_kasa_hizkod, '') = '---' THEN cha_meblag ELSE 0 END) AS mail_order,
                    SUM(CASE WHEN cha_cinsi = 1  THEN cha_meblag ELSE 0 END) AS cek_tahsilat,
                    SUM(CASE WHEN cha_cinsi = 2  THEN cha_meblag ELSE 0 END) AS senet_tahsilat
                FROM dbo.CARI_HESAP_HAREKETLERI
                WHERE cha_iptal = 0
                  AND cha_tarihi >= @baslangic
                  AND cha_tarihi <  @bitisExclusive
                  AND ISNULL(cha_satici_kodu, '') <> ''
                  AND cha_tip   = 1
                  -- cha_tip BORÇ(0)/ALACAK(1) eksenidir, BELGE TÜRÜ DEĞİL. Tek başına
                  -- bırakıldığında alacak yazan her evrak tahsilat sayılıyordu: Çek İade
                  -- Giriş Bordrosu (43) ve Senet İade Giriş Bordrosu (44) tedarikçi carilerinde
                  -- alacak yazar ve rapora tahsilat olarak giriyordu (Şubat 2026 / KEMAL
                  -- ARSLAN çek tahsilatı 48.858.000 yerine 47.858.000; Ekim 2025 / ZEYNEP ŞAHİN
                  -- senette 800.000 fazla). Beyaz liste: 1 = Tahsilat Makbuzu, 34 = Gelen Havale.
                  AND cha_evrak_tip IN (1, 34)
                GROUP BY cha_satici_kodu
            ),
            Plasiyerler AS (
                SELECT plasiyer_kodu FROM Satis
                UNION
                SELECT plasiyer_kodu FROM Tahsilat
                UNION
                -- O ay hedefi tanımlı plasiyerler hareketi olmasa da listede görünsün
                SELECT plasiyer_kodu COLLATE Turkish_CI_AI
                FROM dbo.APP_PLASIYER_HEDEFLERI
                WHERE ay = MONTH(@baslangic) AND yil = YEAR(@baslangic)
            ),
            -- Her plasiyer için grup lideri: grupta yoksa kendi kodu
            GrupBilgi AS (
                SELECT
                    p.plasiyer_kodu,
                    ISNULL(g.grup_kodu COLLATE Turkish_CI_AI, p.plasiyer_kodu) AS grup_kodu
                FROM Plasiyerler p
                LEFT JOIN dbo.APP_PLASIYER_GRUPLARI g
                       ON g.plasiyer_kodu = p.plasiyer_kodu COLLATE Turkish_CI_AI
            ),
            -- Grup bazında toplam tahsilat (tüm üyelerin tahsilatı)
            GrupTahsilat AS (
                SELECT
                    gb.grup_kodu,
                    SUM(ISNULL(t.nakit_tahsilat, 0)) AS grup_nakit,
                    SUM(ISNULL(t.kredi_karti,    0)) AS grup_kk,
                    SUM(ISNULL(t.cek_tahsilat,   0)) AS grup_cek,
                    SUM(ISNULL(t.senet_tahsilat, 0)) AS grup_senet
                FROM GrupBilgi gb
                LEFT JOIN Tahsilat t ON t.plasiyer_kodu = gb.plasiyer_kodu
                GROUP BY gb.grup_kodu
            )
            SELECT
                p.plasiyer_kodu,
                p.plasiyer_kodu                       AS plasiyer_adi,
                ISNULL(s.net_satis_tutari,  0)         AS net_satis_tutari,
                ISNULL(t.nakit_tahsilat,    0)         AS nakit_tahsilat,
                ISNULL(t.kredi_karti,       0)         AS kredi_karti,
                ISNULL(t.mail_order,        0)         AS mail_order,
                ISNULL(t.cek_tahsilat,      0)         AS cek_tahsilat,
                ISNULL(t.senet_tahsilat,    0)         AS senet_tahsilat,
                -- Hedef ve kalan sadece grup liderinde gösterilir
                CASE WHEN p.plasiyer_kodu = gb.grup_kodu
                     THEN ISNULL(h.nakit_kk_hedef, 0) ELSE 0 END AS nakit_kk_hedef,
                CASE WHEN p.plasiyer_kodu = gb.grup_kodu
                     THEN ISNULL(h.cek_hedef,      0) ELSE 0 END AS cek_hedef,
                CASE WHEN p.plasiyer_kodu = gb.grup_kodu
                     THEN ISNULL(h.senet_hedef,    0) ELSE 0 END AS senet_hedef,
                -- Kalan = grup hedef - tüm grup üyelerinin toplamı; hedef sıfırsa kalan gösterilmez
                CASE WHEN p.plasiyer_kodu = gb.grup_kodu AND ISNULL(h.nakit_kk_hedef, 0) > 0
                     THEN ISNULL(h.nakit_kk_hedef, 0) - (ISNULL(gt.grup_nakit, 0) + ISNULL(gt.grup_kk, 0))
                     ELSE 0 END AS nakit_kk_kalan,
                CASE WHEN p.plasiyer_kodu = gb.grup_kodu AND ISNULL(h.cek_hedef, 0) > 0
                     THEN ISNULL(h.cek_hedef, 0) - ISNULL(gt.grup_cek, 0)
                     ELSE 0 END AS cek_kalan,
                CASE WHEN p.plasiyer_kodu = gb.grup_kodu AND ISNULL(h.senet_hedef, 0) > 0
                     THEN ISNULL(h.senet_hedef, 0) - ISNULL(gt.grup_senet, 0)
                     ELSE 0 END AS senet_kalan,
                -- Grup üyesi (lider değil) ise lider kodu döner, diğerleri NULL
                CASE WHEN p.plasiyer_kodu <> gb.grup_kodu
                     THEN gb.grup_kodu ELSE NULL END AS grup_kodu
            FROM Plasiyerler p
            LEFT JOIN Satis    s  ON s.plasiyer_kodu  = p.plasiyer_kodu
            LEFT JOIN Tahsilat t  ON t.plasiyer_kodu  = p.plasiyer_kodu
            LEFT JOIN GrupBilgi gb ON gb.plasiyer_kodu = p.plasiyer_kodu
            LEFT JOIN dbo.APP_PLASIYER_HEDEFLERI h
                   ON h.plasiyer_kodu = gb.grup_kodu
                  AND h.ay  = MONTH(@baslangic)
                  AND h.yil = YEAR(@baslangic)
            LEFT JOIN GrupTahsilat gt ON gt.grup_kodu = gb.grup_kodu
            ORDER BY p.plasiyer_kodu", conn);

        // The target month and year come from @baslangic alone, so a range that crosses months
        // uses only the first month's targets. The end bound is exclusive and set to the day after
        // bitis. Example: a bitis of 15:30 on some day becomes midnight of the following day, so
        // every row from the bitis day is included.
        cmd.Parameters.AddWithValue("@baslangic", NormalizeDate(baslangic));
        cmd.Parameters.AddWithValue("@bitisExclusive", NormalizeDate(bitis).AddDays(1));

        await using var reader = await cmd.ExecuteReaderAsync();
        // Rows arrive ordered by plasiyer code from the SQL ORDER BY, and the list keeps that
        // order through the permission filter.
        var rows = new List<PlasiyerTahsilatRaporuDto>();

        while (await reader.ReadAsync())
        {
            // plasiyer_adi carries the code itself, because the query selects the code twice.
            // GrupKodu is null for group leaders and for codes outside any group, and holds the
            // leader's code for members.
            rows.Add(new PlasiyerTahsilatRaporuDto
            {
                PlasiyerKodu       = reader["plasiyer_kodu"]?.ToString(),
                PlasiyerAdi        = reader["plasiyer_adi"]?.ToString(),
                NetSatisTutari     = reader.GetDecimalOrZero("net_satis_tutari"),
                NakitTahsilat      = reader.GetDecimalOrZero("nakit_tahsilat"),
                KrediKartiTahsilat = reader.GetDecimalOrZero("kredi_karti"),
                MailOrderTahsilat  = reader.GetDecimalOrZero("mail_order"),
                CekTahsilat        = reader.GetDecimalOrZero("cek_tahsilat"),
                SenetTahsilat      = reader.GetDecimalOrZero("senet_tahsilat"),
                NakitKkHedef       = reader.GetDecimalOrZero("nakit_kk_hedef"),
                CekHedef           = reader.GetDecimalOrZero("cek_hedef"),
                SenetHedef         = reader.GetDecimalOrZero("senet_hedef"),
                NakitKkKalan       = reader.GetDecimalOrZero("nakit_kk_kalan"),
                CekKalan           = reader.GetDecimalOrZero("cek_kalan"),
                SenetKalan         = reader.GetDecimalOrZero("senet_kalan"),
                GrupKodu           = reader["grup_kodu"] == DBNull.Value ? null : reader["grup_kodu"]?.ToString()
            });
        }

        // The permission filter runs in memory after the whole report is computed, so a leader's
        // kalan still subtracts collections from members the user cannot see. This comparison
        // ignores case ordinally but does not ignore accents, unlike the SQL collation.
        if (izinliKodlar is not null)
            return rows.Where(p => izinliKodlar.Contains(p.PlasiyerKodu ?? "", StringComparer.OrdinalIgnoreCase)).ToList();

        return rows;
    }

    /// <summary>
    /// Bir plasiyerin belirtilen dönemde kestiği satış faturaları (S5 drill-down).
    ///
    /// Eşlemenin anahtarı evrağın plasiyer_kodu kolonudur.
    ///
    /// Net satış İLE AYNI küme üzerinden süzülür (Satis CTE'si): satış (çıkış, iade değil,
    /// evraktip 1/4) + müşteri satış iadesi (120*) — satırların toplamı KPI'daki net
    /// satış rakamına eşit olmak ZORUNDA.
    /// </summary>
    public async Task<IReadOnlyList<PlasiyerSatisFaturaDto>> GetSatisFaturalariAsync(
        DateTime baslangic,
        DateTime bitis,
        string plasiyerKodu,
        string? kullaniciAdi)
    {
        // A blank code returns an empty list before any connection is opened.
        if (string.IsNullOrWhiteSpace(plasiyerKodu))
            return Array.Empty<PlasiyerSatisFaturaDto>();

        // The connection is opened before the permission check, because GetIzinliKodlarAsync runs
        // its user lookup on this connection.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Yetki: Tahsilat endpoint'iyle AYNI desen (IDOR kapatması — başkasının
        // plasiyer kodunu istek gövdesine koyup listesini çekemesin).
        var izinliKodlar = await GetIzinliKodlarAsync(conn, kullaniciAdi);
        // Null means an unrestricted caller. Otherwise a requested code outside the allowed list
        // returns an empty list instead of an error, so the response is the same as for a code
        // with no documents.
        if (izinliKodlar is not null &&
            !izinliKodlar.Contains(plasiyerKodu, StringComparer.OrdinalIgnoreCase))
            return Array.Empty<PlasiyerSatisFaturaDto>();

        // Lines are grouped by series and sequence, giving one row per document. Per-document
        // columns such as cari_kod, belge_no and evrak_tip take MAX across the lines, and the date
        // takes MIN. iade is 1 if any line is a genuine return with goods coming in. Because the
        // sign is applied per line inside the SUM, a document that mixes a return line of 50 with
        // an ordinary line of 200 nets to 150. The account join is a LEFT JOIN, so documents whose
        // account row is missing still appear with a null title. Results are sorted newest first,
        // then by descending sequence.
        await using var cmd = new SqlCommand(@"
            SELECT
                NULLIF(CONVERT(varchar(36), MIN(sth.sth_fat_uid)), '00000000-0000-0000-0000-000000000000') AS fatura_guid,
                sth.sth_evrakno_seri AS seri,
                sth.sth_evrakno_sira AS sira,
                MAX(sth.sth_belge_no) AS belge_no,
                MAX(sth.sth_cari_kodu) AS cari_kod,
                MAX(c.cari_unvan1)    AS cari_unvan,
                MIN(sth.sth_tarih)    AS tarih,
                MAX(sth.sth_evraktip) AS evrak_tip,
                -- Rozet yalnız GERÇEK iadeye (mal içeri) yanar; iadenin iptali satıştır.
                MAX(CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0 THEN 1 ELSE 0 END) AS iade,
                -- İşARET SATIR BAZINDA çevrilir ki satırların toplamı üstteki net satış rakamına
                -- eşit kalsın (drill-down'ın tek sözleşmesi budur). Belge bazında MAX ile çevirmek
                -- karışık evrakta yanlış olurdu; ayrıca iade iptali (sth_tip=1) POZİTİF kalmalı.
                SUM(
                    CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0 THEN -1 ELSE 1 END *
                    (
                        sth.sth_tutar
                        - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)
                        - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)
                        + ISNULL(sth.sth_vergi, 0)
                    )
                ) AS net_tutar
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = sth.sth_cari_kodu
            WHERE sth.sth_iptal    = 0
              -- Üstteki Satis CTE'siyle AYNI küme olmak ZORUNDA: satış (çıkış, iade değil)
              -- + müşteri satış iadesi (120*, iade). Tedarikçi alış iadesi ikisinde de YOK.
              AND (
                    (sth.sth_tip = 1 AND sth.sth_evraktip IN (1, 4) AND ISNULL(sth.sth_normal_iade, 0) = 0)
                 OR (ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_cari_kodu LIKE '120%'
                     AND sth.sth_evraktip IN (1, 3, 4, 13, 16))
              )
              AND sth.sth_tarih >= @baslangic
              AND sth.sth_tarih <  @bitisExclusive
              AND sth.sth_plasiyer_kodu COLLATE Turkish_CI_AI = @plasiyer
            GROUP BY sth.sth_evrakno_seri, sth.sth_evrakno_sira
            ORDER BY MIN(sth.sth_tarih) DESC, sth.sth_evrakno_sira DESC", conn);

        // Same date normalization and exclusive end bound as the report, so the drill-down covers
        // exactly the report's period. The plasiyer value is compared under Turkish_CI_AI in SQL.
        cmd.Parameters.AddWithValue("@baslangic", NormalizeDate(baslangic));
        cmd.Parameters.AddWithValue("@bitisExclusive", NormalizeDate(bitis).AddDays(1));
        cmd.Parameters.AddWithValue("@plasiyer", plasiyerKodu);

        await using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<PlasiyerSatisFaturaDto>();

        while (await reader.ReadAsync())
        {
            // Nullable columns turn DBNull into null. Tarih is converted only when present, and
            // Iade is true only for a non-null value of exactly 1.
            rows.Add(new PlasiyerSatisFaturaDto
            {
                FaturaGuid = reader["fatura_guid"] == DBNull.Value ? null : reader["fatura_guid"]?.ToString(),
                Seri       = reader["seri"]?.ToString(),
                Sira       = reader.GetInt32OrZero("sira"),
                BelgeNo    = reader["belge_no"] == DBNull.Value ? null : reader["belge_no"]?.ToString(),
                CariKodu   = reader["cari_kod"]?.ToString(),
                CariUnvan  = reader["cari_unvan"] == DBNull.Value ? null : reader["cari_unvan"]?.ToString(),
                Tarih      = reader["tarih"] == DBNull.Value ? null : Convert.ToDateTime(reader["tarih"]),
                EvrakTip   = reader.GetInt32OrZero("evrak_tip"),
                Iade       = reader["iade"] != DBNull.Value && Convert.ToInt32(reader["iade"]) == 1,
                NetTutar   = reader.GetDecimalOrZero("net_tutar")
            });
        }

        // The order is the SQL's newest-first order; nothing is filtered in memory here because
        // permission was checked before the query.
        return rows;
    }

    /// <summary>
    /// Bir plasiyerin belirtilen dönemdeki tahsilat makbuzları (S5 drill-down).
    ///
    /// Tahsilat raporuyla AYNI koşullar kullanılır: `cha_tip = 1` (alacak tarafı),
    /// evrak tipi beyaz listesi ve satıcı koduna göre bağlama. `tur` kolonla birebir;
    /// tanınmayan ya da verilmeyen değerde boş liste döner.
    /// </summary>
    public async Task<IReadOnlyList<PlasiyerTahsilatMakbuzDto>> GetTahsilatMakbuzlariAsync(
        DateTime baslangic,
        DateTime bitis,
        string plasiyerKodu,
        string? tur,
        string? kullaniciAdi)
    {
        // A blank code returns an empty list before the tur check or any database work.
        if (string.IsNullOrWhiteSpace(plasiyerKodu))
            return Array.Empty<PlasiyerTahsilatMakbuzDto>();

        // Tahsilat'taki filtrenin birebiri — istemciden gelen `tur` serbest bir
        // string, SQL'e asla STRING olarak geçirilmez (yalnız bu sabit koşullardan birini seçer).
        var turKosulu = tur?.ToLowerInvariant() switch
        {
            "nakit" => "h.cha_cinsi = 0",
            "kk" => "h.cha_cinsi = 19",
            "kkbiz" => "h.cha_cinsi = 19 AND ISNULL(h.cha_kasa_hizkod, '') <> '---'",
            "mailorder" => "h.cha_cinsi = 19 AND ISNULL(h.cha_kasa_hizkod, '') = '---'",
            "cek" => "h.cha_cinsi = 1",
            "senet" => "h.cha_cinsi = 2",
            _ => null // tanınmayan değer: boş liste döner
        };
        // The switch lower-cases tur in an invariant way, so "KK" and "kk" match. "kk" covers
        // every card row, while "kkbiz" and "mailorder" split it on the '---' cash/bank code, so
        // their totals add up to the "kk" total. A null or unknown tur returns an empty list
        // before a connection is opened.
        if (turKosulu is null)
            return Array.Empty<PlasiyerTahsilatMakbuzDto>();

        // Opened only after the input checks pass, and used for both the permission lookup and the
        // receipt query.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Tahsilat endpoint'iyle AYNI yetki deseni.
        var izinliKodlar = await GetIzinliKodlarAsync(conn, kullaniciAdi);
        // Same denial rule as the sales drill-down: a code outside the caller's list yields an
        // empty list.
        if (izinliKodlar is not null &&
            !izinliKodlar.Contains(plasiyerKodu, StringComparer.OrdinalIgnoreCase))
            return Array.Empty<PlasiyerTahsilatMakbuzDto>();

        // Rows are grouped by account, document type, series and sequence, so one receipt that
        // posts to two accounts appears as two rows. tutar sums the matching lines of that group,
        // and cinsi is the MAX of their kinds. The only text spliced into the SQL is turKosulu,
        // which always holds one of the switch's fixed literals; the dates and the code are passed
        // as parameters.
        await using var cmd = new SqlCommand(@"
            SELECT
                h.cha_kod            AS cari_kod,
                MAX(c.cari_unvan1)   AS cari_unvan,
                h.cha_evrak_tip      AS evrak_tip,
                h.cha_evrakno_seri   AS seri,
                h.cha_evrakno_sira   AS sira,
                MAX(h.cha_belge_no)  AS belge_no,
                MAX(h.cha_aciklama)  AS aciklama,
                MIN(h.cha_tarihi)    AS tarih,
                MAX(h.cha_cinsi)     AS cinsi,
                SUM(h.cha_meblag)    AS tutar
            FROM dbo.CARI_HESAP_HAREKETLERI h
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
            WHERE h.cha_iptal = 0
              AND h.cha_tip   = 1
              -- Üstteki Tahsilat CTE ile AYNI beyaz liste; ayrışırsa drill-down toplamı
              -- karttaki rakamı tutmaz. (43/44 iade bordroları cha_tip=1'dir ama tahsilat değil.)
              AND h.cha_evrak_tip IN (1, 34)
              AND h.cha_tarihi >= @baslangic
              AND h.cha_tarihi <  @bitisExclusive
              AND h.cha_satici_kodu COLLATE Turkish_CI_AI = @plasiyer
              AND " + turKosulu + @"
            GROUP BY h.cha_kod, h.cha_evrak_tip, h.cha_evrakno_seri, h.cha_evrakno_sira
            ORDER BY MIN(h.cha_tarihi) DESC, h.cha_evrakno_sira DESC", conn);

        // The period is built exactly as in the report's Tahsilat CTE, so this list's total for
        // one tur matches the matching report column.
        cmd.Parameters.AddWithValue("@baslangic", NormalizeDate(baslangic));
        cmd.Parameters.AddWithValue("@bitisExclusive", NormalizeDate(bitis).AddDays(1));
        cmd.Parameters.AddWithValue("@plasiyer", plasiyerKodu);

        await using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<PlasiyerTahsilatMakbuzDto>();

        while (await reader.ReadAsync())
        {
            // Read once because it fills EvrakTip and also decides PdfDesteklenir through the
            // shared set of PDF-capable document types.
            var evrakTip = reader.GetInt32OrZero("evrak_tip");
            rows.Add(new PlasiyerTahsilatMakbuzDto
            {
                CariKodu = reader["cari_kod"]?.ToString(),
                CariUnvan = reader["cari_unvan"] == DBNull.Value ? null : reader["cari_unvan"]?.ToString(),
                EvrakTip = evrakTip,
                Seri = reader["seri"]?.ToString(),
                Sira = reader.GetInt32OrZero("sira"),
                BelgeNo = reader["belge_no"] == DBNull.Value ? null : reader["belge_no"]?.ToString(),
                Aciklama = reader["aciklama"] == DBNull.Value ? null : reader["aciklama"]?.ToString(),
                Tarih = reader["tarih"] == DBNull.Value ? null : Convert.ToDateTime(reader["tarih"]),
                Cinsi = reader.GetInt32OrZero("cinsi"),
                Tutar = reader.GetDecimalOrZero("tutar"),
                PdfDesteklenir = MakbuzPdfEvrakTipleri.Contains(evrakTip)
            });
        }

        // The order is newest first by the earliest line date, then by descending sequence, as
        // given by the SQL.
        return rows;
    }

    // PDF raporu üretilebilen evrak tipleri burada TEK kez tanımlanır
    // (1 Tahsilat Makbuzu, 34 Gelen Havale, ...).
    private static readonly HashSet<int> MakbuzPdfEvrakTipleri = new() { 1, 64, 34, 35, 43, 66, 44, 48, 80, 86, 84, 78, 81 };

    // Kullanıcı rollerine göre izinli plasiyer kodlarını döner
    // null = filtresiz (yonetici), boş liste = hiçbir şey, dolu = sadece bunlar
    private static async Task<List<string>?> GetIzinliKodlarAsync(SqlConnection conn, string? kullaniciAdi)
    {
        // A blank user name means no filtering, the same rule the report method applies inline.
        if (string.IsNullOrWhiteSpace(kullaniciAdi))
            return null; // kullanıcı adı yoksa filtresiz

        // Only active users are matched; an inactive account is treated exactly like an unknown
        // one.
        await using var userCmd = new SqlCommand(
            "SELECT rol, temsilci_kodu FROM APP_KULLANICILAR WHERE kullanici_adi = @k AND aktif = 1", conn);
        userCmd.Parameters.AddWithValue("@k", kullaniciAdi);
        // This reader must be closed before the caller runs its next command on the same
        // connection.
        await using var userReader = await userCmd.ExecuteReaderAsync();

        // An empty list, not null, makes every caller deny the requested code and return no data.
        if (!await userReader.ReadAsync())
            return new List<string>(); // bilinmeyen kullanıcı → boş liste

        var rol = userReader["rol"]?.ToString();
        var temsilciKodu = userReader["temsilci_kodu"]?.ToString() ?? "";
        // The reader is closed before returning, so the caller can immediately run its own command
        // on the same connection.
        await userReader.CloseAsync();

        // Exempt roles get null (unrestricted). Everyone else gets the trimmed, non-empty entries
        // of temsilci_kodu, which is an empty list when that column is empty or NULL.
        return YoneticiMuafiyeti(rol)
            ? null
            : temsilciKodu.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// Two roles are exempt, compared ordinally and ignoring case. A null or any other role is not
    /// exempt.
    /// </summary>
    private static bool YoneticiMuafiyeti(string? rol) =>
        string.Equals(rol, "yonetici", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(rol, "muhasebeci", StringComparison.OrdinalIgnoreCase);

    // Bir ayın plasiyer hedeflerini toplu yazar/düzenler. MERGE + tek transaction: kalemlerden
    // biri hata verirse önceki kalemler de geri alınır.
    public async Task UpsertHedefAsync(PlasiyerHedefUpsertRequest request)
    {
        // One connection and one transaction cover every target item, so the month is written
        // completely or not at all.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        await using var tran = await conn.BeginTransactionAsync();
        try
        {
            const string mergeSql = @"
            MERGE dbo.APP_PLASIYER_HEDEFLERI AS hedef
            USING (VALUES (@ay, @yil, @plasiyer_kodu, @nakit_kk_hedef, @cek_hedef, @senet_hedef))
                AS kaynak (ay, yil, plasiyer_kodu, nakit_kk_hedef, cek_hedef, senet_hedef)
            ON  hedef.ay            = kaynak.ay
            AND hedef.yil           = kaynak.yil
            AND hedef.plasiyer_kodu = kaynak.plasiyer_kodu
            WHEN MATCHED THEN
                UPDATE SET
                    nakit_kk_hedef = kaynak.nakit_kk_hedef,
                    cek_hedef      = kaynak.cek_hedef,
                    senet_hedef    = kaynak.senet_hedef
            WHEN NOT MATCHED THEN
                INSERT (ay, yil, plasiyer_kodu, nakit_kk_hedef, cek_hedef, senet_hedef)
                VALUES (kaynak.ay, kaynak.yil, kaynak.plasiyer_kodu, kaynak.nakit_kk_hedef, kaynak.cek_hedef, kaynak.senet_hedef);";

            // A single command is reused for every item. The transaction is cast to SqlTransaction
            // because SqlCommand's constructor needs the concrete type, and a command on a
            // connection with an open transaction must be enlisted in it.
            await using var cmd = new SqlCommand(mergeSql, conn, (SqlTransaction)tran);
            var ayParam = cmd.Parameters.Add("@ay", System.Data.SqlDbType.Int);
            var yilParam = cmd.Parameters.Add("@yil", System.Data.SqlDbType.Int);
            // Codes longer than 50 characters do not fit the declared parameter size.
            var plasiyerParam = cmd.Parameters.Add("@plasiyer_kodu", System.Data.SqlDbType.NVarChar, 50);
            var nakitKkParam = cmd.Parameters.Add("@nakit_kk_hedef", System.Data.SqlDbType.Decimal);
            var cekParam = cmd.Parameters.Add("@cek_hedef", System.Data.SqlDbType.Decimal);
            var senetParam = cmd.Parameters.Add("@senet_hedef", System.Data.SqlDbType.Decimal);

            // Month and year are set once and apply to every item in the request.
            ayParam.Value = request.Ay;
            yilParam.Value = request.Yil;

            // Her hedef kalemi için parametreler yeniden set edilip komut ayrı çalıştırılır.
            foreach (var h in request.Hedefler)
            {
                // The MERGE matches on month, year and code: an existing row has its three targets
                // overwritten, otherwise a row is inserted. If the same code appears twice in
                // Hedefler, the later item wins. An empty Hedefler runs no statements and commits
                // an empty transaction.
                plasiyerParam.Value = h.PlasiyerKodu;
                nakitKkParam.Value = h.NakitKkHedef;
                cekParam.Value = h.CekHedef;
                senetParam.Value = h.SenetHedef;
                await cmd.ExecuteNonQueryAsync();
            }

            // Commit happens only after every item has executed, so a failure on any item leaves
            // the month as it was.
            await tran.CommitAsync();
        }
        catch
        {
            // Rollback undoes the earlier items, and the bare throw passes the original exception
            // and stack trace to the caller.
            await tran.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Only the calendar day counts, and all queries build their bounds from it. A UTC value is
    /// first shifted to the server's local time; Local and Unspecified values are taken as they
    /// are. Example: 22:30 UTC on a server at UTC+3 becomes 01:30 local, so the result is midnight
    /// of the next local day.
    /// </summary>
    private static DateTime NormalizeDate(DateTime value)
    {
        var localValue = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        return localValue.Date;
    }
}
