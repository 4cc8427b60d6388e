/*
 * Builds the data for one document's pricing sheet and, in bulk, the delivery-note lists for many
 * invoices. KagitOkuAsync runs its steps in a fixed order on one open connection and threads a
 * single FiyatlamaKagitDto record through non-destructive `with` copies. The order is: customer
 * header, prior balance, linked delivery notes, due-date override, document note, then return
 * matching. IrsaliyelerTopluAsync queries invoice GUIDs chunk by chunk and groups the delivery
 * notes under each invoice's GUID text.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.Json;

namespace IsYeriApi.Infrastructure.Repositories
{
    /// <summary>
    /// Fiyatlama kağıdı verisi. Üç sorgu: cari künyesi, dönem devri, izlenen belgeler.
    /// </summary>
    public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
    {
        private static async Task<FiyatlamaKagitDto> KagitOkuAsync(
            Belge belge, SqlConnection conn, string srmrkKodu, bool stoksuz)
        {
            // ── 1) Künye ───────────────────────────────────────────────────────
            var cari = belge.Cari;
            var kagit = new FiyatlamaKagitDto();

            // Address parts are joined with a space only when they are non-empty. The outer trims
            // drop the leading space when the street is blank, so an empty street with district
            // "A" yields "A". The due-date text depends on the payment plan number: 0 gives
            // "PEŞİN", and -30 gives "30 GÜN VADE". A positive number gives the uppercased plan
            // name, which is NULL when no matching uncancelled plan row joins.
            await using (var cmd = new SqlCommand(@"
            SELECT LTRIM(RTRIM(
                       ISNULL(a.adr_cadde, '') +
                       CASE WHEN ISNULL(a.adr_mahalle, '') <> '' THEN ' ' + a.adr_mahalle ELSE '' END +
                       CASE WHEN ISNULL(a.adr_sokak,   '') <> '' THEN ' ' + a.adr_sokak   ELSE '' END +
                       CASE WHEN ISNULL(a.adr_Apt_No,  '') <> '' THEN ' No:' + a.adr_Apt_No ELSE '' END
                   ))                                AS cariAdres,
                   a.adr_ilce                        AS cariIlce,
                   a.adr_il                          AS cariIl,
                   a.adr_posta_kodu                  AS cariPostaKodu,
                   -- Telefon HAM kolonlar olarak okunur; tek numaraya indirgeme C# tarafinda
                   -- (CariTelefonu.TamNumara: adr_tel_no1, bossa cari_CepTel). Kullanıcı isteği: alan kodu
                   -- AYRIMI olmadan düz numara — '(258) 2651234' biçimi değil, tek numara. Alan kodunu ayrı
                   -- sütunda tutan eski kayıtlarda (7 haneli no1, ~510 cari) alan kodu numaraya BİRLEŞİK
                   -- döner (10 hane); eskiden yalnız no1 alınıyor ve kağıda alan kodsuz numara basılıyordu.
                   a.adr_tel_no1 AS cariTelNo1, a.adr_tel_bolge_kodu AS cariTelBolge,
                   a.adr_tel_ulke_kodu AS cariTelUlke, c.cari_CepTel AS cariCepTel,
                   c.cari_vdaire_adi                 AS cariVergiDairesi,
                   c.cari_vdaire_no                  AS cariVergiDaireNo,
                   c.cari_VergiKimlikNo              AS cariVergiNo,
                   CASE
                       WHEN c.cari_odemeplan_no = 0 THEN N'PEŞİN'
                       WHEN c.cari_odemeplan_no < 0 THEN CAST(ABS(c.cari_odemeplan_no) AS NVARCHAR(10)) + N' GÜN VADE'
                       WHEN c.cari_odemeplan_no > 0 THEN UPPER(odp.odp_adi)
                       ELSE NULL
                   END                               AS vade
            FROM dbo.CARI_HESAPLAR c
            LEFT JOIN dbo.CARI_HESAP_ADRESLERI a
                   ON a.adr_cari_kod = c.cari_kod
                  AND a.adr_adres_no = c.cari_fatura_adres_no
                  AND a.adr_iptal    = 0
            LEFT JOIN dbo.ODEME_PLANLARI odp
                   ON odp.odp_no = c.cari_odemeplan_no AND odp.odp_iptal = 0
            WHERE c.cari_kod = @cari", conn))
            {
                cmd.CommandTimeout = 60;
                cmd.Parameters.AddWithValue("@cari", cari);
                await using var rdr = await cmd.ExecuteReaderAsync();
                // If the customer code matches no row, the record keeps its default values and the
                // later steps still run.
                if (await rdr.ReadAsync())
                {
                    kagit = kagit with
                    {
                        CariAdres      = MetinOku(rdr, "cariAdres"),
                        CariIlce       = MetinOku(rdr, "cariIlce"),
                        CariIl         = MetinOku(rdr, "cariIl"),
                        CariPostaKodu  = MetinOku(rdr, "cariPostaKodu"),
                        CariTel         = Common.CariTelefonu.TamNumara(
                            MetinOku(rdr, "cariTelNo1"), MetinOku(rdr, "cariTelBolge"),
                            MetinOku(rdr, "cariTelUlke"), MetinOku(rdr, "cariCepTel")),
                        CariVergiDairesi = MetinOku(rdr, "cariVergiDairesi"),
                        CariVergiDaireNo = MetinOku(rdr, "cariVergiDaireNo"),
                        CariVergiNo    = MetinOku(rdr, "cariVergiNo"),
                        Vade = MetinOku(rdr, "vade"),
                        VadeVarsayilan = MetinOku(rdr, "vade"),  // değişmezlik karşılaştırma referansı
                    };
                }
            }

            // ── 2) Önceki bakiye ───────────────────────────────────────────────
            var grBelge = MusteriGrCiftleri.GrBelgeMi(cari, srmrkKodu);

            // The SQL text differs by grBelge, and the parameter set below must match it.
            await using (var cmd = new SqlCommand(OncekiBakiyeSql(grBelge, stoksuz), conn))
            {
                cmd.CommandTimeout = 60;
                cmd.Parameters.AddWithValue("@cariAnahtar", cari);
                // The cost-centre parameter is added only in the grBelge variant, and its value is
                // trimmed first.
                if (grBelge) cmd.Parameters.AddWithValue("@srmrkAnahtar", srmrkKodu.Trim());
                FatEkle(cmd, belge);
                var devir = await cmd.ExecuteScalarAsync();
                // ExecuteScalarAsync gives null when no row comes back and DBNull for a SQL NULL.
                // Both cases leave OncekiBakiye at its default instead of failing in
                // Convert.ToDecimal.
                if (devir is not null and not DBNull)
                    kagit = kagit with { OncekiBakiye = Convert.ToDecimal(devir) };
            }

            // ── 3) İlişkili irsaliyeler ────────────────────────────────────────
            //
            // Yalnız bu belgenin bacaklarına bağlı, iptal edilmemiş hareketlerden.
            var irsaliyeler = new List<KagitIrsaliyeDto>();
            // Stock movements are grouped by series and sequence, so each delivery note appears
            // once however many lines it has. Its date is the earliest movement date, and notes
            // are ordered by that date, then by sequence.
            await using (var cmd = new SqlCommand($@"
            SELECT sth.sth_evrakno_seri AS irs_seri, sth.sth_evrakno_sira AS irs_sira,
                   MIN(sth.sth_tarih) AS irs_tarih
            FROM dbo.STOK_HAREKETLERI sth
            WHERE sth.sth_fat_uid IN {FaturaBacakSetSql} AND sth.sth_iptal = 0
            GROUP BY sth.sth_evrakno_seri, sth.sth_evrakno_sira
            ORDER BY MIN(sth.sth_tarih), sth.sth_evrakno_sira", conn))
            {
                cmd.CommandTimeout = 60;
                FatEkle(cmd, belge);
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                    irsaliyeler.Add(new KagitIrsaliyeDto
                    {
                        Seri  = MetinOku(rdr, "irs_seri"),
                        Sira  = rdr.GetInt32OrZero("irs_sira"),
                        Tarih = rdr["irs_tarih"] != DBNull.Value
                            ? Convert.ToDateTime(rdr["irs_tarih"])
                            : null,
                    });
            }

            // ── 4) Vade override ───────────────────────────────────────────────
            var vadeGun = await VadeOverrideOkuAsync(conn, belge);
            // Only the displayed Vade text and the day count are replaced. VadeVarsayilan keeps
            // the value read from the payment plan, so the two can still be compared.
            if (vadeGun.HasValue)
                kagit = kagit with
                {
                    Vade = VadeMetni(vadeGun.Value),
                    VadeOverrideGun = vadeGun.Value,
                };

            kagit = kagit with
            {
                EvrakAciklama = await EvrakAciklamaOkuAsync(conn, belge),
            };

            // ── 5) İade eşleme ─────────────────────────────────────────────────
            kagit = await SatisIadeBilgiAsync(conn, belge, stoksuz, kagit);

            // The collected list is passed through KaynakIrsaliyeSuz along with the document's own
            // series and sequence before it is stored.
            return kagit with
            {
                Irsaliyeler = KaynakIrsaliyeSuz(irsaliyeler, belge.Seri, belge.Sira),
            };
        }

        /// <summary>
        /// Toplu sürüm — fatura GUID'leri parçalar hâlinde IN-listesiyle sorgulanır;
        /// dönüş fatura GUID'i (metin) anahtarlıdır.
        /// </summary>
        private static async Task<Dictionary<string, List<KagitIrsaliyeDto>>> IrsaliyelerTopluAsync(
            List<string> faturaGuidleri, SqlConnection conn)
        {
            // Keys are compared case-insensitively. A caller's GUID string then finds its list
            // whatever the letter case of the text produced by the SQL cast.
            var irsaliye = new Dictionary<string, List<KagitIrsaliyeDto>>(StringComparer.OrdinalIgnoreCase);

            foreach (var parca in Parcala(faturaGuidleri))
            {
                // An empty chunk is skipped, so no statement with an empty IN list is ever sent.
                var (inListe, parametreler) = InListeGuid("ig", parca);
                if (inListe.Length == 0) continue;

                // This version groups by invoice GUID as well as by series and sequence. One query
                // therefore serves every invoice in the chunk, with rows sorted per invoice by
                // earliest date.
                await using var cmd = new SqlCommand($@"
                SELECT CAST(capa.cha_Guid AS nvarchar(50)) AS fat,
                       sth.sth_evrakno_seri AS irs_seri, sth.sth_evrakno_sira AS irs_sira,
                       MIN(sth.sth_tarih) AS irs_tarih
                FROM dbo.STOK_HAREKETLERI sth
                {CapaJoinSql}
                WHERE capa.cha_Guid IN ({inListe}) AND sth.sth_iptal = 0
                -- ÇIPA bazlı gruplama: aynı irsaliye iki bacağa dağılmışsa (prod: 507 vaka) altbilgide
                -- İKİ KEZ görünürdü. sth_fat_uid ile gruplamak tam olarak bunu üretirdi.
                GROUP BY capa.cha_Guid, sth.sth_evrakno_seri, sth.sth_evrakno_sira
                ORDER BY capa.cha_Guid, MIN(sth.sth_tarih), sth.sth_evrakno_sira", conn);
                // The timeout comes from AppDamgaToleransSn rather than the fixed 60 seconds used
                // in KagitOkuAsync.
                cmd.CommandTimeout = AppDamgaToleransSn;
                // Each placeholder is bound as a uniqueidentifier, so the IN comparison runs
                // against GUID values rather than strings.
                foreach (var (ad, deger) in parametreler)
                    cmd.Parameters.Add(ad, SqlDbType.UniqueIdentifier).Value = deger;

                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // A null GUID text falls back to an empty key instead of throwing.
                    var fat = rdr["fat"]?.ToString()?.Trim() ?? "";
                    if (!irsaliye.TryGetValue(fat, out var liste))
                        irsaliye[fat] = liste = new List<KagitIrsaliyeDto>();

                    // A blank or whitespace-only series is stored as null.
                    var seri = rdr["irs_seri"]?.ToString()?.Trim();
                    liste.Add(new KagitIrsaliyeDto
                    {
                        Seri  = !string.IsNullOrEmpty(seri) ? seri : null,
                        Sira  = rdr.GetInt32OrZero("irs_sira"),
                        Tarih = rdr["irs_tarih"] != DBNull.Value
                            ? Convert.ToDateTime(rdr["irs_tarih"])
                            : null,
                    });
                }
            }

            // Invoices with no uncancelled delivery notes get no entry at all, so callers must
            // handle a missing key.
            return irsaliye;
        }
    }
}
