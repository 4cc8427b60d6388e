/*
 * Reads the finance panels of the patron view from SQL Server: account balances with a monthly
 * flow, a ledger with its opening balance, open cheques and notes, loan contracts with their
 * installments, and current-account summaries. Each public method opens its own connection through
 * the shared factory and builds one SqlCommand. Some command texts carry placeholders that are
 * filled with filter fragments from PatronHesapKodlari.Suzgec. The batch returns several result
 * sets, which are read in a fixed order and mapped through null-tolerant reader helpers into raw
 * records. CariAsync first reads the current exchange rate on the same connection, treating an
 * SqlException as no rate, and then binds that rate through the static parameter helper before it
 * runs its main query.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Patron çizgisi — <see cref="PatronRepository"/> partial'ı: muhasebe paneli, <b>çek/senet</b>, <b>kredi</b>,
/// <b>cari hesap</b> ve döviz-kuru yardımcıları.
/// </summary>
public partial class PatronRepository : IPatronRepository
{
    /// <summary>
    /// Stores the factory in ebd. Every method below opens a fresh connection through it and
    /// disposes that connection when the method returns.
    /// </summary>
    public PatronRepository(SqlConnectionFactory connectionFactory)
    {
        ebd = connectionFactory;
    }

    /// <inheritdoc />
    public async Task<PatronHesapPaneliHam> HesapPaneliAsync(
        PatronHesapKodlari.Panel panel, DateTime akisBaslangic, DateTime bugun, CancellationToken ct = default)
    {
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand { Connection = conn, CommandTimeout = AgirOkumaSaniye };
        // Both filters come from the same panel but target different columns: fis_hesap_kod on
        // voucher rows and muh_hesap_kod on account rows. Suzgec returns an SQL fragment and adds
        // its parameters to cmd, so it must run before the command text is set and the command is
        // executed.
        var fisSuzgec = PatronHesapKodlari.Suzgec(panel, "f.fis_hesap_kod", cmd, "o");
        var hesapSuzgec = PatronHesapKodlari.Suzgec(panel, "h.muh_hesap_kod", cmd, "o");
        // The {F} and {H} placeholders are replaced textually with the generated fragments, while
        // the filter values themselves travel as parameters on cmd.
        cmd.CommandText = HesapPaneliSql.Replace("{F}", fisSuzgec).Replace("{H}", hesapSuzgec);
        cmd.Parameters.Add("@akisBaslangic", SqlDbType.DateTime).Value = akisBaslangic;
        // @yarin is midnight at the start of the day after bugun. As an exclusive upper bound it
        // covers all of bugun, whatever bugun's time part is.
        cmd.Parameters.Add("@yarin", SqlDbType.DateTime).Value = bugun.Date.AddDays(1);

        // Four result sets are read in this order: balances per code, account names, monthly debit
        // and credit totals, and one latest date. The reads below must stay aligned with the order
        // of the batch's SELECTs.
        await using var r = await cmd.ExecuteReaderAsync(ct);
        var bakiyeler = new List<PatronMuhasebeBakiyesi>();
        // A null code becomes an empty string and a null balance becomes zero, so every row is
        // kept.
        while (await r.ReadAsync(ct))
            bakiyeler.Add(new PatronMuhasebeBakiyesi(r.GetStringOrNull("kod") ?? "", r.GetDecimalOrZero("bakiye"),
                r.GetDateTimeOrNull("son_tarih")));

        await r.NextResultAsync(ct);
        var adlar = new List<PatronHesapAdi>();
        while (await r.ReadAsync(ct))
            adlar.Add(new PatronHesapAdi(r.GetStringOrNull("kod") ?? "", r.GetStringOrNull("ad")?.Trim()));

        await r.NextResultAsync(ct);
        var akis = new List<PatronMuhasebeAkisi>();
        while (await r.ReadAsync(ct))
            akis.Add(new PatronMuhasebeAkisi(r.GetInt32OrZero("yil"), r.GetInt32OrZero("ay"),
                r.GetDecimalOrZero("borc"), r.GetDecimalOrZero("alacak")));

        await r.NextResultAsync(ct);
        // Only the first row of the last set is read. If that set is empty, son stays null.
        DateTime? son = null;
        if (await r.ReadAsync(ct))
            son = r.GetDateTimeOrNull("son");

        return new PatronHesapPaneliHam(bakiyeler, adlar, akis, son);
    }

    /// <inheritdoc />
    public async Task<PatronMuavinHam> HesapHareketleriAsync(
        string hesapKod, DateTime baslangic, DateTime bitisDahil, int sinir, CancellationToken ct = default)
    {
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(HesapHareketleriSql, conn) { CommandTimeout = 30 };
        cmd.Parameters.Add("@hesap", SqlDbType.NVarChar, 25).Value = hesapKod;
        // Both dates are cut to midnight, and the end date is moved one day forward. For example,
        // an end value at 15:00 on day D yields a bound of midnight on D+1, so the range covers
        // whole days from baslangic through bitisDahil.
        cmd.Parameters.Add("@baslangic", SqlDbType.DateTime).Value = baslangic.Date;
        cmd.Parameters.Add("@bitisSonrasi", SqlDbType.DateTime).Value = bitisDahil.Date.AddDays(1);
        // Bir fazla satır istenir: fazlası varsa liste kırpılır ve "devamı var" işaretlenir.
        cmd.Parameters.Add("@sinir", SqlDbType.Int).Value = sinir + 1;

        await using var r = await cmd.ExecuteReaderAsync(ct);
        // The opening balance comes from the first result set and stays zero when that set has no
        // row.
        var devir = 0m;
        if (await r.ReadAsync(ct))
            devir = r.GetDecimalOrZero("devir");

        await r.NextResultAsync(ct);
        var satirlar = new List<PatronMuhasebeSatiri>();
        // A row with no voucher date takes baslangic instead, so every ledger line carries a date.
        while (await r.ReadAsync(ct))
            satirlar.Add(new PatronMuhasebeSatiri(
                r.GetDateTimeOrNull("fis_tarih") ?? baslangic,
                r.GetInt32OrZero("fis_yevmiye_no"),
                r.GetInt32OrZero("fis_tur"),
                r.GetStringOrNull("fis_aciklama1"),
                r.GetStringOrNull("fis_tic_belgeno"),
                r.GetDecimalOrZero("fis_meblag0")));

        await r.NextResultAsync(ct);
        string? ad = null;
        if (await r.ReadAsync(ct))
            ad = r.GetStringOrNull("ad")?.Trim();

        // Example: sinir = 50 sends @sinir = 51. If 51 rows come back, devamiVar is true and the
        // 51st row is dropped, leaving 50. With 50 or fewer rows, nothing is removed.
        var devamiVar = satirlar.Count > sinir;
        if (devamiVar)
            satirlar.RemoveAt(satirlar.Count - 1);

        return new PatronMuavinHam(ad, devir, satirlar, devamiVar);
    }

    /// <summary>
    /// Firmanın açık çek/senet kayıtları (<c>CekSenetSql</c>). Vadesi boş olan satırlar listeye alınmaz;
    /// <paramref name="bugun"/> uygulama tarafından verilir.
    /// </summary>
    public async Task<IReadOnlyList<PatronCekSenetHam>> CekSenetAcikAsync(DateTime bugun, CancellationToken ct = default)
    {
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(CekSenetSql, conn) { CommandTimeout = AgirOkumaSaniye };
        // Only the date part of bugun is sent, so its time of day has no effect on the query.
        cmd.Parameters.Add("@bugun", SqlDbType.DateTime).Value = bugun.Date;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        var liste = new List<PatronCekSenetHam>();
        while (await r.ReadAsync(ct))
        {
            // The pattern binds vade only when the column is not null. Other null columns in a
            // kept row fall back to zero or null instead of dropping the row.
            if (r.GetDateTimeOrNull("sck_vade") is { } vade)
                liste.Add(new PatronCekSenetHam(
                    r.GetInt32OrZero("sck_tip"),
                    r.GetInt32OrZero("sck_sonpoz"),
                    r.GetDecimalOrZero("sck_tutar"),
                    r.GetDecimalOrZero("sck_odenen"),
                    vade,
                    r.GetStringOrNull("sck_no"),
                    r.GetStringOrNull("sck_borclu"),
                    r.GetInt32OrZero("sck_sahip_cari_cins"),
                    r.GetStringOrNull("sck_sahip_cari_kodu"),
                    r.GetStringOrNull("sahip_ad"),
                    r.GetInt32OrZero("sck_nerede_cari_cins"),
                    r.GetStringOrNull("sck_nerede_cari_kodu"),
                    r.GetStringOrNull("nerede_ad"),
                    r.GetStringOrNull("sck_Guid"),
                    r.GetStringOrNull("merkez_kod")?.Trim(),
                    r.GetStringOrNull("merkez_ad")?.Trim()));
        }
        return liste;
    }

    /// <inheritdoc />
    public async Task<PatronKrediHam> KrediAsync(DateTime bugun, CancellationToken ct = default)
    {
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(KrediSql, conn) { CommandTimeout = AgirOkumaSaniye };
        // KrediParametreleri binds the parameters that KrediSql needs from bugun, so it must run
        // before ExecuteReaderAsync.
        KrediParametreleri(cmd, bugun);
        await using var r = await cmd.ExecuteReaderAsync(ct);

        // The first result set holds one row per loan contract. A null contract code becomes an
        // empty string, and the currency code, null included, is passed through
        // PatronDovizEslemesi.Kanonik.
        var sozlesmeler = new List<PatronKrediSozlesmesiHam>();
        while (await r.ReadAsync(ct))
            sozlesmeler.Add(new PatronKrediSozlesmesiHam(
                r.GetStringOrNull("krsoz_kodu") ?? "",
                r.GetStringOrNull("krsoz_aciklama"),
                r.GetStringOrNull("krsoz_sozbankakodu"),
                r.GetStringOrNull("banka_ad"),
                r.GetInt32OrZero("krsoz_tipi"),
                r.GetInt32OrZero("krsoz_taksittipi"),
                r.GetInt32OrZero("krsoz_taksitaraligi"),
                r.GetInt32OrZero("krsoz_taksitsayisi"),
                r.GetDateTimeOrNull("krsoz_kullanimtarihi"),
                r.GetDecimalOrZero("krsoz_kreditutari"),
                r.GetDecimalOrZero("kalan"),
                PatronDovizEslemesi.Kanonik(r.GetInt32OrNull("krsoz_dovizcinsi")),
                r.GetDecimalOrNull("krsoz_faizorani"),
                r.GetDateTimeOrNull("krsoz_kapanistarihi")));

        // The second set holds installments, linked to their contracts by krsoztaksit_sozkodu.
        // Installments without a due date are skipped, while the remaining principal stays
        // nullable.
        await r.NextResultAsync(ct);
        var taksitler = new List<PatronKrediTaksitiHam>();
        while (await r.ReadAsync(ct))
            if (r.GetDateTimeOrNull("krsoztaksit_vade") is { } vade)
                taksitler.Add(new PatronKrediTaksitiHam(
                    r.GetStringOrNull("krsoztaksit_sozkodu") ?? "",
                    r.GetInt32OrZero("krsoztaksit_taksitno"),
                    vade,
                    r.GetDecimalOrZero("krsoztaksit_taksit"),
                    r.GetDecimalOrZero("krsoztaksit_anapara"),
                    r.GetDecimalOrZero("odenen"),
                    r.GetDecimalOrZero("krsoztaksit_faiz"),
                    r.GetDecimalOrZero("krsoztaksit_bsmv"),
                    r.GetDecimalOrZero("krsoztaksit_kkdf"),
                    r.GetDecimalOrNull("krsoztaksit_kalananapara"),
                    Kirp(r, "krsoztaksit_odemeevrakseri"),
                    r.GetInt32OrZero("krsoztaksit_odemeevraksira")));

        return new PatronKrediHam(sozlesmeler, taksitler);
    }

    /// <summary>
    /// <c>@eurVar @eurBorc @usdVar @usdBorc</c> parametreleri (EUR=2, USD=1; varlık ve borç yönü),
    /// <c>Float</c> tipinde bağlanır. Kur yoksa değer <c>NULL</c> gider.
    /// </summary>
    internal static void GuncelKurParametreleri(SqlCommand cmd, PatronDovizKuru kur)
    {
        // The local helper captures cmd and kur, so each call adds one named Float parameter whose
        // value comes from the rate for the given currency and direction.
        void Ekle(string ad, int cins, PatronBakiyeYonu yon)
        {
            var parametre = cmd.Parameters.Add(ad, SqlDbType.Float);
            // Because the parameter is SqlDbType.Float, the decimal rate is cast to double. If kur
            // is null, or Kur has no rate for that pair, DBNull.Value is sent.
            parametre.Value = kur?.Kur(cins, yon) is { } deger ? (double)deger : DBNull.Value;
        }

        Ekle("@eurVar", 2, PatronBakiyeYonu.Varlik);
        Ekle("@eurBorc", 2, PatronBakiyeYonu.Borc);
        Ekle("@usdVar", 1, PatronBakiyeYonu.Varlik);
        Ekle("@usdBorc", 1, PatronBakiyeYonu.Borc);
    }

    /// <summary>
    /// Güncel kuru okur; okuma bir <see cref="SqlException"/> ile başarısız olursa <c>null</c> döner.
    /// </summary>
    internal static async Task<PatronDovizKuru?> GuncelKurSessizOkuAsync(SqlConnection conn, CancellationToken ct)
    {
        // Only SqlException is caught and turned into null. Any other exception type still reaches
        // the caller.
        try
        {
            return await DovizKuruOkuAsync(conn, ct);
        }
        catch (SqlException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<PatronCariHam> CariAsync(
        string firmaKod, int enBuyukSayisi, PatronHesapKodlari.Panel grupIci,
        PatronHesapKodlari.Panel? ortaklar = null, CancellationToken ct = default)
    {
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);

        await using var cmd = new SqlCommand { Connection = conn, CommandTimeout = AgirOkumaSaniye };
        // The group and partner filters use the prefixes gi and oc, so the parameters both add to
        // the same command get distinct name prefixes.
        var giSuzgec = GrupIciSuzgeci(cmd, grupIci, "kod");
        // Without a partner panel, {OR} becomes 1 = 0, a predicate that is never true. The query
        // still parses, and no row passes that filter.
        var orSuzgec = ortaklar is null
            ? "1 = 0"
            : "(" + PatronHesapKodlari.Suzgec(ortaklar, "kod", cmd, "oc") + ")";
        cmd.CommandText = CariSql.Replace("{GI}", giSuzgec).Replace("{OR}", orSuzgec);
        cmd.Parameters.Add("@esik", SqlDbType.Float).Value = 0.005d;
        cmd.Parameters.Add("@dovizEsik", SqlDbType.Float).Value = 1.0d;
        // Clamped examples: 0 becomes 1, 250 becomes 100, and 20 stays 20.
        cmd.Parameters.Add("@n", SqlDbType.Int).Value = Math.Clamp(enBuyukSayisi, 1, 100);
        // The rate is read on the same connection and is awaited before the main reader opens. If
        // that read fails with an SqlException, guncelKur is null and all four rate parameters go
        // as NULL.
        var guncelKur = await GuncelKurSessizOkuAsync(conn, ct);
        GuncelKurParametreleri(cmd, guncelKur);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var alacagimiz = 0m; var borclu = 0; var borcumuz = 0m; var alacakli = 0;
        var giAlacak = 0m; var giBorclu = 0; var giBorc = 0m; var giAlacakli = 0;
        var irsSatis = 0m; var irsIade = 0m; var irsCari = 0;
        // This is the single summary row. If it is missing, every total and count stays zero.
        if (await r.ReadAsync(ct))
        {
            alacagimiz = r.GetDecimalOrZero("alacagimiz"); borclu = r.GetInt32OrZero("borclu");
            borcumuz = r.GetDecimalOrZero("borcumuz");     alacakli = r.GetInt32OrZero("alacakli");
            giAlacak = r.GetDecimalOrZero("gi_alacak");    giBorclu = r.GetInt32OrZero("gi_borclu");
            giBorc = r.GetDecimalOrZero("gi_borc");        giAlacakli = r.GetInt32OrZero("gi_alacakli");
            irsSatis = r.GetDecimalOrZero("irs_satis");    irsIade = r.GetDecimalOrZero("irs_iade");
            irsCari = r.GetInt32OrZero("irs_cari");
        }

        // The next result sets are debtors, creditors, group-internal balances, partner balances
        // and foreign-currency balances. Each NextResultAsync must match the order of the batch.
        await r.NextResultAsync(ct);
        // Debtors and creditors share one mapping, which reads only until the current set ends.
        // The following NextResultAsync then moves to the next set.
        var borclular = await CariSatirlariAsync(r, firmaKod, ct);
        await r.NextResultAsync(ct);
        var alacaklilar = await CariSatirlariAsync(r, firmaKod, ct);
        await r.NextResultAsync(ct);

        var grup = new List<PatronCariGrupSatiri>();
        while (await r.ReadAsync(ct))
            grup.Add(new PatronCariGrupSatiri(r.GetStringOrNull("kod") ?? "", r.GetStringOrNull("unvan")?.Trim(),
                r.GetDecimalOrZero("bakiye")));
        await r.NextResultAsync(ct);
        var ortak = new List<PatronCariGrupSatiri>();
        while (await r.ReadAsync(ct))
            ortak.Add(new PatronCariGrupSatiri(r.GetStringOrNull("kod") ?? "", r.GetStringOrNull("unvan")?.Trim(),
                r.GetDecimalOrZero("bakiye")));
        await r.NextResultAsync(ct);
        var dovizli = new List<PatronCariDovizSatiri>();
        while (await r.ReadAsync(ct))
            dovizli.Add(new PatronCariDovizSatiri(r.GetStringOrNull("kod") ?? "", r.GetStringOrNull("unvan")?.Trim(),
                PatronDovizEslemesi.Kanonik(r.GetInt32OrZero("doviz_cinsi")), r.GetDecimalOrZero("tl_bakiye"),
                r.GetDecimalOrZero("doviz_bakiye")));

        // guncelKur is returned as it was read and may be null.
        return new PatronCariHam(alacagimiz, borclu, borcumuz, alacakli, giAlacak, giBorclu, giBorc, giAlacakli,
            borclular, alacaklilar, grup, ortak, irsSatis, irsIade, irsCari, dovizli, guncelKur, true);
    }

    /// <summary>
    /// Grup-içi kod süzgeci: panel yoksa <c>1 = 0</c>, varsa parantezli süzgeç ifadesi
    /// (parametreleri <paramref name="cmd"/> üzerine <c>gi</c> önekiyle eklenir).
    /// </summary>
    internal static string GrupIciSuzgeci(SqlCommand cmd, PatronHesapKodlari.Panel? grupIci, string kolon)
        => grupIci is null ? "1 = 0" : "(" + PatronHesapKodlari.Suzgec(grupIci, kolon, cmd, "gi") + ")";

    /// <summary>
    /// Consumes only the rows of the reader's current result set, and the caller advances between
    /// sets. Each row is stamped with firmaKod, its balance is rounded through
    /// PatronHesapHesabi.Yuvarla, a null code becomes an empty string and the title is trimmed.
    /// </summary>
    private static async Task<List<PatronCariSatiriDto>> CariSatirlariAsync(SqlDataReader r, string firmaKod, CancellationToken ct)
    {
        var liste = new List<PatronCariSatiriDto>();
        while (await r.ReadAsync(ct))
            liste.Add(new PatronCariSatiriDto
            {
                FirmaKod = firmaKod,
                Kod = r.GetStringOrNull("kod") ?? "",
                Unvan = r.GetStringOrNull("unvan")?.Trim(),
                Bakiye = PatronHesapHesabi.Yuvarla(r.GetDecimalOrZero("bakiye"))
            });
        return liste;
    }
}
