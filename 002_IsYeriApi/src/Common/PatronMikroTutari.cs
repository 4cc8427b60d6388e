/*
 * Builds SQL text that computes a movement amount from h.cha_* columns, so queries must alias the
 * movement table as h. Kural picks a raw-amount formula, Ana converts it with cha_d_kur, and Orj
 * keeps or cross-converts it. Uygula chains these into two CROSS APPLY blocks, where mr.r holds
 * the raw amount and mt.tutar the final one chosen by @dovizli, which the caller declares.
 */
namespace IsYeriApi.Common;

// Tüm cha_* okumaları tek kaynaktan. Matematiksel ifadelendirme sadeleştirmesi;
// yalnız @dovizli CASE dalında ORJ (kur bozunmaz) — mrpNakitAkis ile aynı sonuç.
internal static class PatronMikroTutari
{
    /// <summary>
    /// Substituted for {c} on the main side.
    /// </summary>
    internal const string AnaCinsKolonu = "h.cha_cari_cins";
    internal const string KarsiCinsKolonu = "h.cha_kasa_hizmet";

    /// <summary>
    /// The first matching WHEN wins, so order matters: with cha_cinsi 1 and {c} 10, the first
    /// branch needs {c} 2 or 4 and the fifth excludes 10, so the {c} = 10 branch returns
    /// cha_aratoplam; any {c} outside the fifth branch's list, such as 7, is caught there before
    /// later branches.
    /// </summary>
    internal const string Kural =
        @"CASE
                WHEN h.cha_cinsi IN (1,2,3,4,17,18,19,20,21,22) AND {c} IN (2,4) THEN h.cha_aratoplam
                WHEN h.cha_cinsi IN (9,27) AND {c} IN (3,5,9,12) THEN h.cha_meblag - h.cha_kdv_toplam + h.cha_stopaj + h.cha_savsandesfonu - h.cha_yuvarlama + h.cha_tevkifat_toplam - h.cha_vergifon_toplam
                WHEN h.cha_cinsi = 26 AND {c} IN (5,6,8) THEN h.cha_meblag + h.cha_stopaj + h.cha_savsandesfonu - h.cha_tevkifat_toplam - h.cha_yuvarlama
                WHEN h.cha_cinsi IN (8,14,11,10,28) AND {c} IN (3,5,6,8,9,12) THEN h.cha_meblag - h.cha_kdv_toplam - h.cha_oivtutari + h.cha_stopaj + h.cha_savsandesfonu - h.cha_yuvarlama + h.cha_tevkifat_toplam - h.cha_vergifon_toplam
                WHEN h.cha_cinsi IN (13,29) OR (h.cha_ticaret_turu IN (2,4) AND (h.cha_cinsi IN (10,11,14,15) OR (h.cha_cinsi = 8 AND h.cha_kasa_hizmet = 6))) OR ({c} NOT IN (0,1,2,4,6,10,11,13))
                     THEN h.cha_meblag - h.cha_kdv_toplam - h.cha_otvtutari - h.cha_oivtutari + h.cha_stopaj + h.cha_savsandesfonu - h.cha_vergifon_toplam
                WHEN h.cha_cinsi = 33 AND {c} IN (0,1,6) THEN h.cha_aratoplam
                WHEN {c} = 10 THEN h.cha_aratoplam
                WHEN h.cha_evrak_tip = 108 AND {c} = 2 THEN h.cha_aratoplam
                WHEN h.cha_evrak_tip = 109 AND {c} = 11 THEN h.cha_aratoplam
                ELSE h.cha_meblag END";

    /// <summary>
    /// Yields 0 when the main-currency invalid flag is 1.
    /// </summary>
    internal const string AnaSablonu =
        "CASE WHEN h.cha_meblag_ana_doviz_icin_gecersiz_fl = 1 THEN 0 ELSE {r} * h.cha_d_kur END";

    internal const string OrjAnaSablonu =
        "CASE WHEN h.cha_cinsi = 11 OR h.cha_evrak_tip = 59 OR h.cha_meblag_orj_doviz_icin_gecersiz_fl = 1 THEN 0 ELSE {r} END";

    /// <summary>
    /// The cha_karsid_kur = 0 branch returns 0 instead of dividing by zero, so ELSE is reached only
    /// when the rate is NULL; for example, r 100, d_kur 30, karsid_kur 35 gives about 85.71.
    /// </summary>
    internal const string OrjKarsiSablonu =
        "CASE WHEN h.cha_cinsi = 11 OR h.cha_evrak_tip = 59 OR h.cha_meblag_orj_doviz_icin_gecersiz_fl = 1 THEN 0 WHEN h.cha_karsid_kur <> 0 THEN {r} * h.cha_d_kur / h.cha_karsid_kur WHEN h.cha_karsid_kur = 0 THEN 0 ELSE {r} END";

    /// <summary>
    /// Replace fills every {c} occurrence in Kural.
    /// </summary>
    internal static string Ham(bool karsi) => Kural.Replace("{c}", karsi ? KarsiCinsKolonu : AnaCinsKolonu);

    /// <summary>
    /// r is pasted in as SQL text, not bound as a parameter.
    /// </summary>
    internal static string Ana(string r) => AnaSablonu.Replace("{r}", r);

    internal static string Orj(bool karsi, string r) => (karsi ? OrjKarsiSablonu : OrjAnaSablonu).Replace("{r}", r);

    // CROSS APPLY çifti bloğu (giriş güvenli); @dovizli parametresi çağıran SQL'e eklenir.
    internal static string Uygula(bool karsi) =>
        $@"CROSS APPLY (SELECT {Ham(karsi)} AS r) mr
            CROSS APPLY (SELECT CASE WHEN @dovizli = 1 THEN {Orj(karsi, "mr.r")} ELSE {Ana("mr.r")} END AS tutar) mt";
}

/// <summary>mrpNakitAkis çıktısı — Kaynak/status düzenlemesi servis katmanında yapılır.</summary>
public sealed record PatronNakitAkisHam(
    string Kaynak, bool Giris, DateTime Vade, decimal Tutar, string Kod, string Ad,
    string? BelgeNo = null, string? ProjeKod = null, string? MerkezKod = null,
    string? EvrakGuid = null, int? DovizCinsi = null, string? MerkezAd = null);
