/*
 * Reads report data from SQL Server for the Patron views: counts, exchange rates, commercial card
 * balances with monthly sums, ledger detail rows, expense rows and project data. Each public
 * method opens its own connection through ebd and runs one SqlCommand built from a SQL text
 * constant. Some of that text has placeholders such as {CK}, {GA} or {ONEK}, which the static
 * helpers replace with filter fragments while adding the matching parameters to the same command.
 * Result sets are then read in a fixed order with NextResultAsync, so the SQL and the reading code
 * must agree on how many sets there are and in what order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class PatronRepository
{
    /// <summary>
    /// Expects two result sets. The first has one row with the hareket, proje, srm and doviz
    /// counts. The second has the remaining figures. If the first set is empty, those four counts
    /// stay 0; if the second is empty, the result has a null last-fiche date and zeros for every
    /// other figure.
    /// </summary>
    public async Task<PatronVeriSayimlari> VeriSayimlariAsync(
        DateTime bugun, DateTime baslangic12Ay, CancellationToken ct = default)
    {
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);

        await using var cmd = new SqlCommand(VeriSayimlariSql, conn)
        {
            CommandTimeout = AgirOkumaSaniye
        };
        cmd.Parameters.Add("@baslangic", SqlDbType.DateTime).Value = baslangic12Ay.Date;
        // Exclusive upper bound: any time on day D becomes midnight starting D+1, so all of bugun
        // falls inside the window.
        cmd.Parameters.Add("@yarin", SqlDbType.DateTime).Value = bugun.Date.AddDays(1);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        int hareket = 0, proje = 0, srm = 0, doviz = 0;
        if (await reader.ReadAsync(ct))
        {
            hareket = reader.GetInt32OrZero("hareket");
            proje = reader.GetInt32OrZero("proje");
            srm = reader.GetInt32OrZero("srm");
            doviz = reader.GetInt32OrZero("doviz");
        }

        // Moves to the second set even when the first had no row, because the SQL always returns
        // both.
        await reader.NextResultAsync(ct);
        if (!await reader.ReadAsync(ct))
            return new PatronVeriSayimlari(null, 0, hareket, proje, srm, doviz, 0, 0, 0, 0, 0, 0, 0);

        return new PatronVeriSayimlari(
            MuhasebeSonFisTarihi: reader.GetDateTimeOrNull("muhasebe_son"),
            MuhasebeSatir12Ay: reader.GetInt32OrZero("muhasebe_satir"),
            CariHareket12Ay: hareket,
            ProjeKodluHareket12Ay: proje,
            SrmKodluHareket12Ay: srm,
            DovizliHareket12Ay: doviz,
            KrediSozlesmesi: reader.GetInt32OrZero("kredi_sozlesmesi"),
            KrediTaksitPlaniSatiri: reader.GetInt32OrZero("kredi_taksit"),
            FirmaKrediKarti: reader.GetInt32OrZero("firma_karti"),
            AcikCekSenet: reader.GetInt32OrZero("acik_cek_senet"),
            MasrafKarti: reader.GetInt32OrZero("masraf"),
            GrupKodluMasrafKarti: reader.GetInt32OrZero("masraf_grup"),
            Proje: reader.GetInt32OrZero("proje_tanimi"));
    }

    /// <summary>
    /// Returns a case-insensitive set of the codes from the query. Rows where Kirp gives null are
    /// skipped. SQL Server error 207 (invalid column name) is swallowed and yields an empty set, so
    /// no card is flagged; any other SqlException propagates.
    /// </summary>
    private static async Task<HashSet<string>> KasaNakitAkisDisiAsync(
        SqlConnection conn, CancellationToken ct)
    {
        var kodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var cmd = new SqlCommand(KasaNakitAkisDisiSql, conn) { CommandTimeout = 30 };
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                if (Kirp(reader, "kod") is { } kod) kodlar.Add(kod);
            }
        }
        catch (SqlException ex) when (ex.Number == 207)
        {
        }

        return kodlar;
    }

    public async Task<PatronDovizKuru> DovizKuruAsync(CancellationToken ct = default)
    {
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);
        return await DovizKuruOkuAsync(conn, ct);
    }

    /// <summary>
    /// Runs the cash-flow exclusion lookup on the same connection first. That lookup's reader is
    /// disposed before this command opens its own. Returns the cards from the first result set and
    /// their monthly rows from the second.
    /// </summary>
    public async Task<PatronTicariHam> TicariHamAsync(
        IReadOnlyList<string> krediCariOnekleri, DateTime bugun, CancellationToken ct = default)
    {
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);

        var nakitAkisDisi = await KasaNakitAkisDisiAsync(conn, ct);

        await using var cmd = new SqlCommand { Connection = conn, CommandTimeout = AgirOkumaSaniye };
        // Both placeholders are filled through the same cmd, so each fragment's parameters land on
        // the command that runs. An empty prefix list gives "1 = 0", so those conditions match
        // nothing.
        cmd.CommandText = TicariHamSql
            .Replace("{CK}", KrediCariSuzgeci(cmd, krediCariOnekleri, "c.cari_kod"))
            .Replace("{CO}", KrediCariSuzgeci(cmd, krediCariOnekleri, "o.cho_CariKodu"));
        TicariHamParametreleri(cmd, bugun);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var kartlar = new List<PatronTicariKart>();
        while (await reader.ReadAsync(ct))
        {
            // Rows without a usable code are dropped, so every card has a non-null Kod.
            if (Kirp(reader, "kod") is not { } kod) continue;

            int cins = reader.GetInt32OrZero("cins");
            // NakitAkisDisi can be true only for cins 4 whose code appears in the lookup set,
            // matched regardless of case.
            kartlar.Add(new PatronTicariKart(
                Cins: cins,
                Kod: kod,
                Ad: Kirp(reader, "ad"),
                Tip: reader.GetInt32OrZero("tip"),
                MuhKod: Kirp(reader, "muh_kod"),
                Iptal: reader.GetInt32OrZero("iptal") != 0,
                DovizCinsi: PatronDovizEslemesi.Kanonik(reader.GetInt32OrNull("doviz")),
                SonHareketTarihi: reader.GetDateTimeOrNull("son_tarih"),
                NakitAkisDisi: cins == 4 && nakitAkisDisi.Contains(kod)));
        }

        // The second result set holds one row per cins, kod, grup, year and month with main and
        // original-currency debit and credit sums.
        await reader.NextResultAsync(ct);

        var aylar = new List<PatronTicariAy>();
        while (await reader.ReadAsync(ct))
        {
            if (Kirp(reader, "kod") is not { } kod) continue;

            aylar.Add(new PatronTicariAy(
                Cins: reader.GetInt32OrZero("cins"),
                Kod: kod,
                Grup: reader.GetInt32OrZero("grup"),
                Yil: reader.GetInt32OrZero("yil"),
                Ay: reader.GetInt32OrZero("ay"),
                AnaBorc: reader.GetDecimalOrZero("ana_borc"),
                AnaAlacak: reader.GetDecimalOrZero("ana_alacak"),
                OrjBorc: reader.GetDecimalOrZero("orj_borc"),
                OrjAlacak: reader.GetDecimalOrZero("orj_alacak")));
        }

        return new PatronTicariHam(kartlar, aylar);
    }

    /// <summary>
    /// The first result set gives the opening balance (devir); the second gives up to sinir + 1
    /// detail rows. A totals query runs only when the rows were cut off.
    /// </summary>
    public async Task<PatronTicariMuavinHam> TicariHareketlerAsync(
        int cins, string kod, IReadOnlyList<int>? gruplar, bool dovizli,
        DateTime baslangic, DateTime bitisDahil, DateTime bugun, int sinir,
        CancellationToken ct = default)
    {
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);

        await using var cmd = new SqlCommand { Connection = conn, CommandTimeout = 30 };
        // All three group fragments reuse the parameters @g0, @g1 and so on, because GrupSuzgeci
        // adds a name only once per command.
        cmd.CommandText = TicariHareketlerSql
            .Replace("{GA}", GrupSuzgeci(cmd, gruplar, "h.cha_grupno"))
            .Replace("{GK}", GrupSuzgeci(cmd, gruplar, "h.cha_karsidgrupno"))
            .Replace("{GO}", GrupSuzgeci(cmd, gruplar, "o.cho_GrupNo"));
        TicariHareketParametreleri(cmd, cins, kod, dovizli, baslangic, bitisDahil, bugun, sinir);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        decimal devir = 0;
        if (await reader.ReadAsync(ct))
            devir = reader.GetDecimalOrZero("devir");

        await reader.NextResultAsync(ct);

        var satirlar = new List<PatronTicariSatiri>();
        while (await reader.ReadAsync(ct))
        {
            satirlar.Add(new PatronTicariSatiri(
                Tarih: reader.GetDateTimeOrNull("tarih") ?? baslangic,
                EvrakTip: reader.GetInt32OrZero("evrak_tip"),
                Iade: reader.GetInt32OrZero("iade") != 0,
                Cinsi: reader.GetInt32OrZero("cinsi"),
                Seri: Kirp(reader, "seri"),
                Sira: reader.GetInt32OrZero("sira"),
                SatirNo: reader.GetInt32OrZero("satir_no"),
                BelgeNo: Kirp(reader, "belge_no"),
                Aciklama: Kirp(reader, "aciklama"),
                KarsiCins: reader.GetInt32OrZero("karsi_cins"),
                KarsiKod: Kirp(reader, "karsi_kod"),
                KarsiAd: Kirp(reader, "karsi_ad"),
                BorcEksiAlacak: reader.GetDecimalOrZero("tutar"),
                MerkezKod: Kirp(reader, "merkez_kod"),
                MerkezAd: Kirp(reader, "merkez_ad")));
        }
        // The extra row only signals truncation. For example, with sinir 500, 501 rows gives
        // kisaltildi true and 500 kept rows. Exactly 500 rows returns with null totals.
        var kisaltildi = satirlar.Count > sinir;
        if (!kisaltildi)
            return new PatronTicariMuavinHam(devir, satirlar, false, null, null, null);

        satirlar.RemoveAt(satirlar.Count - 1);
        // The reader must be closed before the totals command runs on the same connection.
        await reader.DisposeAsync();

        // A fresh command needs its own group parameters, so GrupSuzgeci adds them again; this SQL
        // has no {GO} placeholder.
        await using var toplamCmd = new SqlCommand { Connection = conn, CommandTimeout = 30 };
        toplamCmd.CommandText = TicariHareketToplamSql
            .Replace("{GA}", GrupSuzgeci(toplamCmd, gruplar, "h.cha_grupno"))
            .Replace("{GK}", GrupSuzgeci(toplamCmd, gruplar, "h.cha_karsidgrupno"));
        TicariHareketParametreleri(toplamCmd, cins, kod, dovizli, baslangic, bitisDahil, bugun, sinir);

        decimal toplam = 0, toplamBorc = 0, toplamAlacak = 0;
        await using (var tr = await toplamCmd.ExecuteReaderAsync(ct))
        {
            if (await tr.ReadAsync(ct))
            {
                toplam = tr.GetDecimalOrZero("toplam");
                toplamBorc = tr.GetDecimalOrZero("borc");
                toplamAlacak = tr.GetDecimalOrZero("alacak");
            }
        }
        // The closing balance is devir plus the full-period total, not the sum of the kept rows.
        return new PatronTicariMuavinHam(
            devir, satirlar, true, devir + toplam, toplamBorc, toplamAlacak);
    }

    internal static void YarinParametresi(SqlCommand cmd, DateTime bugun)
    {
        cmd.Parameters.Add("@yarin", SqlDbType.DateTime).Value = bugun.Date.AddDays(1);
    }
    internal static void KrediParametreleri(SqlCommand cmd, DateTime bugun)
    {
        cmd.Parameters.Add("@buAy", SqlDbType.Int).Value = AyNo(bugun);
    }
    internal static void TicariHamParametreleri(SqlCommand cmd, DateTime bugun)
    {
        YarinParametresi(cmd, bugun);
        cmd.Parameters.Add("@buAy", SqlDbType.Int).Value = AyNo(bugun);
    }

    internal static void TicariHareketParametreleri(SqlCommand cmd, int cins, string kod,
        bool dovizli, DateTime baslangic, DateTime bitisDahil, DateTime bugun, int sinir)
    {
        // Clamped to fit TinyInt: 300 becomes 255 and -1 becomes 0.
        cmd.Parameters.Add("@cins", SqlDbType.TinyInt).Value = (byte)Math.Clamp(cins, 0, 255);
        cmd.Parameters.Add("@kod", SqlDbType.NVarChar, 25).Value = kod;
        cmd.Parameters.Add("@baslangic", SqlDbType.DateTime).Value = baslangic.Date;
        // Exclusive end: the whole of bitisDahil's day is included.
        cmd.Parameters.Add("@bitisSonrasi", SqlDbType.DateTime).Value = bitisDahil.Date.AddDays(1);
        YarinParametresi(cmd, bugun);
        // Kısaltma anlaşılsın diye bir fazla satır çekilir; gerçek sınır metotta.
        cmd.Parameters.Add("@sinir", SqlDbType.Int).Value = sinir + 1;
        cmd.Parameters.Add("@dovizli", SqlDbType.Bit).Value = dovizli;
        // First day of baslangic's month, at midnight.
        cmd.Parameters.Add("@ayBasi", SqlDbType.DateTime).Value = new DateTime(baslangic.Year, baslangic.Month, 1);
        cmd.Parameters.Add("@baslangicAy", SqlDbType.Int).Value = AyNo(baslangic);
        cmd.Parameters.Add("@buAy", SqlDbType.Int).Value = AyNo(bugun);
    }

    /// <summary>
    /// Gives year*100+month, e.g. 2024 and 3 give 202403. Since month is below 100, the numbers
    /// sort in calendar order.
    /// </summary>
    internal static int AyNo(DateTime t) => t.Year * 100 + t.Month;

    internal static string KrediCariSuzgeci(SqlCommand cmd, IReadOnlyList<string> onekler, string kolon)
    {
        // With no prefixes, the fragment is always false, so no row counts as a loan account.
        if (onekler.Count == 0) return "1 = 0";
        // Wraps the prefixes in a Panel with an empty second list and Borc direction so the shared
        // Suzgec builder can produce the fragment under parameter prefix "k".
        var panel = new PatronHesapKodlari.Panel("kredi_cari", "", onekler, [], Application.Options.PatronBakiyeYonu.Borc);
        return PatronHesapKodlari.Suzgec(panel, kolon, cmd, "k");
    }

    /// <summary>
    /// Grup numarası listesini verilen sütuna parametreli bir IN süzgeci olarak uygular.
    /// <c>null</c> ya da boş liste süzgeci atlar.
    /// </summary>
    internal static string GrupSuzgeci(SqlCommand cmd, IReadOnlyList<int>? gruplar, string kolon)
    {
        // Returns an always-true condition, so the IN filter is not applied.
        if (gruplar is null || gruplar.Count <= 0) return "1 = 1";

        var adlar = new List<string>(gruplar.Count);
        for (var i = 0; i < gruplar.Count; i++)
        {
            var ad = "@g" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Names depend only on the index, so later calls on the same command with the same
            // list reuse the parameters added by the first call.
            if (!cmd.Parameters.Contains(ad))
                cmd.Parameters.Add(ad, SqlDbType.Int).Value = gruplar[i];
            adlar.Add(ad);
        }
        // ISNULL turns a null group into 0, so listing group 0 also matches rows with no group.
        return $"ISNULL({kolon}, 0) IN ({string.Join(", ", adlar)})";
    }
    /// <summary>
    /// Reads a single result set for the date range. firmaKod is not sent to the query; it is
    /// copied onto every row. A null date becomes DateTime.MinValue.
    /// </summary>
    public async Task<IReadOnlyList<PatronMasrafHam>> MasrafAsync(
        string firmaKod, DateTime baslangic, DateTime bitisDahil, CancellationToken ct = default)
    {
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);

        await using var cmd = new SqlCommand(MasrafSql, conn) { CommandTimeout = AgirOkumaSaniye };
        cmd.Parameters.Add("@baslangic", SqlDbType.DateTime).Value = baslangic.Date;
        cmd.Parameters.Add("@bitisSonrasi", SqlDbType.DateTime).Value = bitisDahil.Date.AddDays(1);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var liste = new List<PatronMasrafHam>();
        while (await reader.ReadAsync(ct))
        {
            liste.Add(new PatronMasrafHam(
                FirmaKod: firmaKod,
                Kod: Kirp(reader, "kod"),
                Ad: Kirp(reader, "ad"),
                GrupKod: Kirp(reader, "grup_kod"),
                GrupAd: Kirp(reader, "grup_ad"),
                SinifKod: Kirp(reader, "sinif_kod"),
                TipKod: Kirp(reader, "tip_kod"),
                ProjeKod: Kirp(reader, "proje_kod"),
                SorumlulukKod: Kirp(reader, "sorumluluk_kod"),
                Tip: reader.GetInt32OrZero("tip"),
                Meblag: reader.GetDecimalOrZero("meblag"),
                Tarih: reader.GetDateTimeOrNull("tarih") ?? DateTime.MinValue,
                MuhKod: Kirp(reader, "muh_kod"),
                ProjeAd: Kirp(reader, "proje_ad"),
                EvrakTip: reader.GetInt32OrZero("evrak_tip"),
                Iade: reader.GetInt32OrZero("iade") != 0,
                KdvHaric: reader.GetDecimalOrNull("kdv_haric"),
                CariCins: reader.GetInt32OrNull("cari_cins"),
                CariKod: Kirp(reader, "cari_kod"),
                SorumlulukAd: Kirp(reader, "sorumluluk_ad"),
                Aciklama: Kirp(reader, "aciklama"),
                BelgeNo: Kirp(reader, "belge_no"),
                EvrakSeri: Kirp(reader, "evrak_seri"),
                EvrakSira: reader.GetInt32OrZero("evrak_sira"),
                Miktar: reader.GetDecimalOrNull("miktar"),
                Birim: Kirp(reader, "birim")));
        }
        return liste;
    }

    private static string OnekYuklemi(
        SqlCommand cmd, IReadOnlyList<string> gelir, IReadOnlyList<string> gider)
    {
        var parcalar = new System.Collections.Generic.List<string>();
        var i = 0;
        foreach (var onek in gelir.Concat(gider).Where(o => !string.IsNullOrWhiteSpace(o))
                                               .Select(o => o.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var ad = "@onek" + i++;
            cmd.Parameters.Add(ad, SqlDbType.NVarChar, 25).Value = onek;
            parcalar.Add("LEFT(f.fis_hesap_kod, LEN(" + ad + ")) = " + ad);
        }
        return parcalar.Count == 0 ? "1 = 0" : string.Join(" OR ", parcalar);
    }

    /// <summary>
    /// Expects four result sets in order: definitions, fiche rows, cari rows and stock rows. The
    /// definitions, cari and stock sets are handed to their own readers. The last value of the
    /// result is always null here.
    /// </summary>
    public async Task<PatronProjeHam> ProjeAsync(
        string firmaKod, DateTime baslangic, DateTime bitisDahil,
        IReadOnlyList<string> gelirOnekleri, IReadOnlyList<string> giderOnekleri,
        CancellationToken ct = default)
    {
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);

        await using var cmd = new SqlCommand { Connection = conn, CommandTimeout = AgirOkumaSaniye };
        // The prefix parameters are added while building the text, before the date parameters;
        // named parameters make that order irrelevant.
        cmd.CommandText = ProjeSql.Replace("{ONEK}", OnekYuklemi(cmd, gelirOnekleri, giderOnekleri));

        cmd.Parameters.Add("@baslangic", SqlDbType.DateTime).Value = baslangic.Date;
        cmd.Parameters.Add("@bitisSonrasi", SqlDbType.DateTime).Value = bitisDahil.Date.AddDays(1);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var tanimlar = await ProjeTanimlariAsync(reader, ct);

        await reader.NextResultAsync(ct);
        var fisler = new List<PatronProjeFisiHam>();
        while (await reader.ReadAsync(ct))
        {
            // A missing account code becomes an empty string and a missing date becomes
            // DateTime.MinValue.
            fisler.Add(new PatronProjeFisiHam(
                firmaKod,
                Kirp(reader, "proje_kod"),
                Kirp(reader, "hesap_kod") ?? "",
                reader.GetInt32OrZero("fis_tur"),
                reader.GetDecimalOrZero("meblag"),
                reader.GetDateTimeOrNull("tarih") ?? DateTime.MinValue));
        }

        await reader.NextResultAsync(ct);
        var cariler = await ProjeCarileriAsync(reader, firmaKod, ct);

        await reader.NextResultAsync(ct);
        var stoklar = await ProjeStoklariAsync(reader, firmaKod, ct);

        return new PatronProjeHam(tanimlar, fisler, cariler, stoklar, null);
    }
}
