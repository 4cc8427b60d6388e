/*
 * Reads data for one invoice document: the distinct stock codes on its lines, invoices of the same
 * customer that could be the source of a return, the first-recorded prices and discounts of each
 * stock line, and the invoice's description lines. IadeFaturaAdaylariAsync resolves the document,
 * checks the caller's scope against the document's representative, builds the stock-code list,
 * then runs a generated query with one parameter per code and caps the result. IlkFiyatSweepAsync
 * fills APP_FATURA_ILK_FIYAT. IlkFiyatOkuAsync loads that table into a map keyed by stock-line
 * GUID, which BazFiyat, BazMiktar, BazTutar and Degisti compare with current values to decide
 * whether a line changed.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    /// <summary>Belgedeki gerçek stok kodları (belge-tamamı). DISTINCT.</summary>
    private static async Task<List<string>> IadeStokKodlariAsync(SqlConnection conn, Belge belge)
    {
        // Codes are trimmed in SQL so codes that differ only by padding collapse into one DISTINCT
        // row; lines whose code is null or blank after trimming are dropped, as are cancelled
        // lines.
        using var cmd = new SqlCommand($"""
            SELECT DISTINCT LTRIM(RTRIM(sth.sth_stok_kod)) AS kod
              FROM dbo.STOK_HAREKETLERI sth
             WHERE sth.sth_fat_uid IN {FaturaBacakSetSql}
               AND sth.sth_iptal = 0
               AND LTRIM(RTRIM(ISNULL(sth.sth_stok_kod, N''))) <> N''
             ORDER BY kod
            """, conn) { CommandTimeout = 30 };
        FatEkle(cmd, belge);
        var liste = new List<string>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) liste.Add(r["kod"]?.ToString()!);
        return liste;
    }

    /// <summary>
    /// Throws GecersizIrsaliyeException when the series or customer code is blank after trimming,
    /// or when the document cannot be resolved. ScopeKontrol runs the access check on the
    /// document's representative before any candidate is read. The result holds at most
    /// SabitParametrePayi candidates, and Kesildi tells whether more were found.
    /// </summary>
    public async Task<IadeFaturaAdaylariYanit> IadeFaturaAdaylariAsync(
        string seri, int sira, string cariKod, DateTime tarih, string? ara, bool tamErisim, string? temsilciKodlari)
    {
        // Null and surrounding spaces are normalised first, so a series of only spaces counts as
        // empty and is rejected.
        seri = (seri ?? string.Empty).Trim();
        cariKod = (cariKod ?? string.Empty).Trim();
        if (seri.Length == 0 || cariKod.Length == 0)
            throw new GecersizIrsaliyeException("Geçersiz fatura anahtarı.");

        await using var conn = await _factory.CreateOpenConnectionAsync();
        var belge = await BelgeCozAsync(conn, seri, sira, cariKod, tarih.Date, true)
                    ?? throw new GecersizIrsaliyeException("Fatura bulunamadı.");

        // Only the representative is needed from the header; the other two values are discarded.
        var (temsilci, _, _) = await BaslikBilgiAsync(conn, belge);
        ScopeKontrol(tamErisim, temsilciKodlari, temsilci);

        // Stoksuz belgede iade adayı taraması stok kodu listesine girmez.
        var (soz, _) = await StoksuzOzetOkuAsync(conn, belge);
        // For a stockless document the code list is empty, so the query is built with no stock
        // parameters and IadeKalemSayisi in the result is 0.
        var stoklar = soz ? (IReadOnlyList<string>)[] : IadeFaturaAdayKurali.StokListesi(await IadeStokKodlariAsync(conn, belge));

        string? araDesen = IadeFaturaAdayKurali.AraDeseni(ara);
        // The SQL text depends on the code count and on whether a search pattern exists, so the
        // parameters below must match it: @s0 to @s(n-1) for n codes, and @ara only when araDesen
        // is not null.
        using var cmd = new SqlCommand(IadeFaturaAdaySql(stoklar.Count, araDesen is not null), conn) { CommandTimeout = 30 };
        cmd.Parameters.Add("@cari", System.Data.SqlDbType.NVarChar, 25).Value = belge.Cari;
        cmd.Parameters.Add("@son", System.Data.SqlDbType.Date).Value = belge.Tarih.Date;
        // The same constant also caps the response after reading; rows beyond it are removed and
        // reported through Kesildi.
        cmd.Parameters.Add("@azami", System.Data.SqlDbType.Int).Value = SabitParametrePayi;
        if (araDesen is not null) cmd.Parameters.Add("@ara", System.Data.SqlDbType.NVarChar, 200).Value = araDesen;
        for (int i = 0; i < stoklar.Count; i++) cmd.Parameters.Add("@s" + i, System.Data.SqlDbType.NVarChar, 25).Value = stoklar[i];

        var adaylar = new List<IadeFaturaAdayi>();
        using (var r = await cmd.ExecuteReaderAsync())
        while (await r.ReadAsync())
        {
            // Series and number form the displayed Evrak: series "A" with number 123 gives
            // "A-123", and a blank series gives just "123".
            var evrakSeri = r["seri"]?.ToString()?.Trim() ?? string.Empty;
            var evrakSira = r.GetInt32OrZero("sira");
            adaylar.Add(new IadeFaturaAdayi
            {
                BelgeNo = r["belge_no"]?.ToString()?.Trim() ?? string.Empty,
                Tarih = Convert.ToDateTime(r["ref_tarih"]).Date,
                Tutar = r.GetDecimalOrZero("tutar"),
                Evrak = evrakSeri.Length > 0 ? evrakSeri + "-" + evrakSira.ToString(System.Globalization.CultureInfo.InvariantCulture) : evrakSira.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Tur = IadeFaturaAdayKurali.TurEtiketi(Convert.ToInt32(r["cinsi"])),
                OrtakKalem = Convert.ToInt32(r["ortak"]),
            });
        }

        // Example: if SabitParametrePayi were 50 and 53 rows were read, Kesildi is true and the
        // last 3 rows are removed, leaving 50.
        bool kesildi = adaylar.Count > SabitParametrePayi;
        if (kesildi) adaylar.RemoveRange(SabitParametrePayi, adaylar.Count - SabitParametrePayi);
        return new IadeFaturaAdaylariYanit
        {
            Adaylar = adaylar,
            IadeKalemSayisi = stoklar.Count,
            Kesildi = kesildi,
        };
    }

    /// <summary>
    /// Null or empty numbers show as "(boş)"; with a date the number is followed by the date as
    /// dd.MM.yyyy in parentheses, and without a date the bare number is returned.
    /// </summary>
    private static string Tanim(string? no, DateTime? tarih)
        => string.IsNullOrEmpty(no) ? "(boş)"
        : tarih is { } t ? no + " (" + t.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) + ")" : no;
    /// <summary>
    /// Null text and text no longer than azami pass through unchanged; "abcdef" with azami 4 gives
    /// "abcd".
    /// </summary>
    private static string? Kirp(string? metin, int azami) => metin is not null && metin.Length > azami ? metin[..azami] : metin;

    /// <summary>İlk fiyat bazları — sweeper'ın doldurduğu APP_FATURA_ILK_FIYAT tablosundan,
    /// belge tamamı için okunur.</summary>
    private static async Task<Dictionary<Guid, IlkFiyat>> IlkFiyatOkuAsync(SqlConnection conn, Belge belge)
    {
        // The indexer is used rather than Add, so a repeated sth_guid keeps the last row read
        // instead of throwing.
        var map = new Dictionary<Guid, IlkFiyat>();
        using var cmd = new SqlCommand($"""
            SELECT sth_guid, birim_fiyat, isk1_yuzde, isk2_yuzde, isk3_yuzde, miktar,
                   isk1_tutar, isk2_tutar, isk3_tutar
            FROM dbo.APP_FATURA_ILK_FIYAT
            WHERE fatura_guid IN {FaturaBacakSetSql}
            """, conn) { CommandTimeout = 60 };
        FatEkle(cmd, belge);
        using var r = await cmd.ExecuteReaderAsync();
        // The discount amounts go through NullDec and can stay null, which makes BazTutar return
        // null. The unit price and rates use Convert.ToDecimal, which throws on DBNull.
        while (await r.ReadAsync())
            map[(Guid)r["sth_guid"]] = new IlkFiyat(
                Convert.ToDecimal(r["birim_fiyat"]),
                Convert.ToDecimal(r["isk1_yuzde"]), Convert.ToDecimal(r["isk2_yuzde"]), Convert.ToDecimal(r["isk3_yuzde"]),
                r.GetDecimalOrZero("miktar"),
                NullDec(r["isk1_tutar"]), NullDec(r["isk2_tutar"]), NullDec(r["isk3_tutar"]));
        return map;
    }

    /// <summary>
    /// The first-price table wins, then the staged original price if one exists. Either way the
    /// unit price is rounded by R2 and the rates are returned as they are. All nulls means no
    /// baseline, which Degisti treats as unchanged.
    /// </summary>
    private static (decimal? BirimFiyat, decimal? Isk1, decimal? Isk2, decimal? Isk3) BazFiyat(
        Guid sthGuid, IReadOnlyDictionary<Guid, IlkFiyat> ilk, StageSatir? stage)
    {
        if (ilk.TryGetValue(sthGuid, out var ilkF))
            return (R2(ilkF.BFiyat), ilkF.I1, ilkF.I2, ilkF.I3);
        if (stage?.OrijBFiyat is { } b)
            return (R2(b), stage.OrijI1, stage.OrijI2, stage.OrijI3);
        return (null, null, null, null);
    }

    /// <summary>
    /// Null when the line has no first-price row. Degisti then uses the current quantity for the
    /// baseline amount, and MiktarDegisti reports no change.
    /// </summary>
    private static decimal? BazMiktar(Guid sthGuid, IReadOnlyDictionary<Guid, IlkFiyat> ilk)
        => ilk.TryGetValue(sthGuid, out var f) ? f.Miktar : null;

    /// <summary>TUTAR bazları — APP_FATURA_ILK_FIYAT'taki iskonto tutarları;
    /// üçünden biri eksikse null.</summary>
    private static (decimal T1, decimal T2, decimal T3)? BazTutar(Guid sthGuid,
        IReadOnlyDictionary<Guid, IlkFiyat> ilk)
    {
        if (ilk.TryGetValue(sthGuid, out var f) && f.T1 is { } t1 && f.T2 is { } t2 && f.T3 is { } t3)
            return (t1, t2, t3);
        return null;
    }

    /// <summary>Miktar ilkine göre anlamlı değişti mi? Fark 0,0005 ya da daha çoksa
    /// değişmiş sayılır. İlk miktarı bilinmeyen kalemde değişmemiş sayılır.</summary>
    private static bool MiktarDegisti(decimal? baz, decimal guncel) => baz.HasValue && Math.Abs(baz.Value - guncel) >= 0.0005m;

    /// <summary>
    /// The unit price is compared first at 2 decimals. When both sides supply the three discount
    /// amounts, those are compared at 6 decimals. Otherwise each rate is judged against its
    /// cascading tier base. Quantity is not compared directly; it only feeds the base amount.
    /// </summary>
    private static bool Degisti(decimal? bBf, decimal? bI1, decimal? bI2, decimal? bI3,
                                decimal yBf, decimal yI1, decimal yI2, decimal yI3, decimal? bMik, decimal yMik,
                                (decimal T1, decimal T2, decimal T3)? bazTutar = null,
                                (decimal T1, decimal T2, decimal T3)? guncelTutar = null)
    {
        // Baz bilinmiyorsa değişiklik tespit edilemiyor — değişmemiş say.
        if (!bBf.HasValue) return false;

        // Example: a baseline of 10.004 and a current 10.00 both round to 10.00, so this step
        // finds no change.
        if (R2(bBf.Value) != R2(yBf)) return true;

        // Tutar modu: hem bazda hem güncelde tutarlar varsa 6 haneye yuvarlanıp karşılaştırılır.
        if (bazTutar is { } tz && guncelTutar is { } tg)
            return R6(tz.T1) != R6(tg.T1) || R6(tz.T2) != R6(tg.T2) || R6(tz.T3) != R6(tg.T3);

        // An unknown baseline quantity falls back to the current one, so both sides start from the
        // same quantity; missing baseline rates count as 0. Example: baseline price 10 with
        // quantity 5 gives a base of 50.00 for the tier calculation.
        var bTutar = IskontoKademe.KademeBazlari(R2(bBf.Value * bMik.GetValueOrDefault(yMik)),
            [bI1.GetValueOrDefault(), bI2.GetValueOrDefault(), bI3.GetValueOrDefault()], 3);
        var yTutar = IskontoKademe.KademeBazlari(R2(yBf * yMik), [yI1, yI2, yI3], 3);
        // Her kademede oran, kendi kademe tabanıyla birlikte karşılaştırılır; yalnız
        // gerçekten farklı olan oran değişiklik sayılır.
        return IskontoKademe.OranGercektenFarkli(bI1.GetValueOrDefault(), yI1, bTutar[0], yTutar[0])
            || IskontoKademe.OranGercektenFarkli(bI2.GetValueOrDefault(), yI2, bTutar[1], yTutar[1])
            || IskontoKademe.OranGercektenFarkli(bI3.GetValueOrDefault(), yI3, bTutar[2], yTutar[2]);
    }

    /// <summary>
    /// Rounds half away from zero: 0.0000005 becomes 0.000001.
    /// </summary>
    private static decimal R6(decimal v) => Math.Round(v, 6, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Copies each non-cancelled stock line of matching invoices dated on or after the day of
    /// since, skips GUIDs already present, and returns the number of rows inserted. Existing rows
    /// are never updated, so the first captured values stay the baseline. The UPDLOCK, HOLDLOCK
    /// hint keeps the NOT EXISTS check locked for the statement, so a concurrent run of the same
    /// insert waits instead of adding the same sth_guid.
    /// </summary>
    public async Task<int> IlkFiyatSweepAsync(DateTime since, CancellationToken ct)
    {
        await using var conn = await _factory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand($"""
            INSERT INTO dbo.APP_FATURA_ILK_FIYAT
                (sth_guid, fatura_guid, seri, sira, tarih, cari_kod, stok_kod, miktar, birim_fiyat,
                 isk1_yuzde, isk2_yuzde, isk3_yuzde, isk1_tutar, isk2_tutar, isk3_tutar, kaynak)
            SELECT sth.sth_Guid, cha.cha_Guid,
                   cha.cha_evrakno_seri, cha.cha_evrakno_sira, CAST(cha.cha_tarihi AS date), cha.cha_kod,
                   sth.sth_stok_kod, sth.sth_miktar, sth.sth_birimfiyat,
                   {IskYuzde1Sql}, {IskYuzde2Sql}, {IskYuzde3Sql},
                   -- TUTAR: Mikro'nun kendi degeri (bkz. fiyatla yolundaki ayni not).
                   ISNULL(sth.sth_iskonto1, 0), ISNULL(sth.sth_iskonto2, 0), ISNULL(sth.sth_iskonto3, 0),
                   'sweeper'
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            INNER JOIN dbo.STOK_HAREKETLERI sth
                    ON sth.sth_fat_uid = cha.cha_Guid AND sth.sth_iptal = 0
            -- ÇIPA DEĞİL, tüm bacaklar: bu sorguda gruplama/kapsam/belge kimliği yok, sth_fat_uid
            -- doğrudan cha_Guid'e join'leniyor ve INSERT sth_guid bazlı (PK, bacaklar arası tekil).
            -- Çıpaya kırpılıyken kardeş kalemlerin kırmızı bazı HİÇ yakalanmıyordu (ölçüm: görünen
            -- satırların %99,8'i yakalanmışken gizli satırların %0,0'ı).
            WHERE {FaturaChaBase} AND cha.cha_tarihi >= @since
              AND NOT EXISTS (SELECT 1 FROM dbo.APP_FATURA_ILK_FIYAT i WITH (UPDLOCK, HOLDLOCK)
                              WHERE i.sth_guid = sth.sth_Guid)
              AND {AppYazmadiKosul};
            """, conn) { CommandTimeout = 180 };
        // The time part is dropped, so the range starts at midnight of that day.
        cmd.Parameters.AddWithValue("@since", since.Date);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Faturanın evrak açıklama satırları (1..10), boş olmayanlar alt alta; yoksa null.</summary>
    private static async Task<string?> EvrakAciklamaOkuAsync(SqlConnection conn, Belge belge)
    {
        // The description row is matched through the non-cancelled invoice header with the @fat
        // GUID, on series, number and document type. TOP 1 has no ORDER BY, so if several rows
        // match, any one may be returned.
        using var cmd = new SqlCommand("""
            SELECT TOP 1
                egk_evracik1, egk_evracik2, egk_evracik3, egk_evracik4, egk_evracik5,
                egk_evracik6, egk_evracik7, egk_evracik8, egk_evracik9, egk_evracik10
            FROM dbo.EVRAK_ACIKLAMALARI egk
            WHERE egk.egk_iptal = 0
              AND EXISTS (
                    SELECT 1 FROM dbo.CARI_HESAP_HAREKETLERI cha
                     WHERE cha.cha_Guid         = @fat
                       AND cha.cha_iptal        = 0
                       AND cha.cha_evrakno_seri = egk.egk_evr_seri
                       AND cha.cha_evrakno_sira = egk.egk_evr_sira
                       AND cha.cha_evrak_tip    = egk.egk_evr_tip)
            """, conn) { CommandTimeout = 60 };
        FatEkle(cmd, belge);
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        var satirlar = new List<string>();
        for (int i = 0; i < 10; i++)
        {
            var satir = r[i] is DBNull ? null : r[i].ToString()?.Trim();
            if (satir is not null && satir.Length > 0) satirlar.Add(satir);
        }
        return satirlar.Count > 0 ? string.Join("\n", satirlar) : null;
    }

    /// <summary>Faturanın kendi seri/sırasını taşıyan kaydı irsaliye listesinden çıkarır.</summary>
    private static List<KagitIrsaliyeDto> KaynakIrsaliyeSuz(List<KagitIrsaliyeDto>? liste, string? fatSeri, int fatSira)
    {
        // Null or empty input yields a new empty list. A record is kept when its number differs or
        // its trimmed series differs ignoring case. For invoice A/5, a record with series "a " and
        // number 5 is removed, while A/6 stays.
        if (liste is null || liste.Count == 0) return [];
        var seri = (fatSeri ?? "").Trim();
        return liste.Where(i => i.Sira != fatSira
                                || !string.Equals((i.Seri ?? "").Trim(), seri, StringComparison.OrdinalIgnoreCase))
                    .ToList();
    }
}
