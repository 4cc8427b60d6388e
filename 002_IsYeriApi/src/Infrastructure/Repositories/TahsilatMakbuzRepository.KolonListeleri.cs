/*
 * Builds, for three tables, the text of an SQL column list and the matching value-expression
 * lists, all from one static method with no shared state. Each table is described as an ordered
 * list of column/value pairs, and every returned column string and value string is projected from
 * the same list, so the nth name always lines up with the nth value. Values are SQL fragments:
 * @-prefixed parameter names, numeric literals, or quoted constants written inline. Whoever runs
 * SQL built from these strings must bind every @ name used, and many names such as @mu, @now,
 * @srm, @tutar, @seri and @sira appear in more than one table, so one binding feeds several rows.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;

namespace IsYeriApi.Infrastructure.Repositories;

public sealed partial class TahsilatMakbuzRepository : ITahsilatMakbuzRepository
{
    /// <summary>
    /// 3 tabloya yazılan tüm kolonların isim + DEĞER ifade listesi.
    /// </summary>
    internal static (string Cha, string Cv, string Sck, string Scv, string Fis, string FvCari, string FvBanka) KolonListeleri()
    {
        // Pairs for the cha table; the order only matters for keeping names and values aligned,
        // since each pair holds its own column. The row's identity comes from @guid, which the fis
        // lists below also use in fis_ticari_uid, and its reference from @trefno, which sck_refno
        // reuses. That ties the three rows to each other by shared parameter values. Only the
        // parameter entries vary per call; every other entry is a fixed literal written into the
        // SQL text itself.
        var cha = new List<(string Col, string Val)>
        {
            ("cha_Guid", "@guid"), ("cha_DBCno", "0"), ("cha_SpecRecNo", "0"),
            ("cha_iptal", "0"), ("cha_fileid", "51"), ("cha_hidden", "0"), ("cha_kilitli", "0"),
            ("cha_degisti", "0"), ("cha_CheckSum", "0"),
            ("cha_create_user", "@mu"), ("cha_create_date", "@now"),
            ("cha_lastup_user", "@mu"), ("cha_lastup_date", "@now"),
            ("cha_special1", "N''"), ("cha_special2", "N''"), ("cha_special3", "N''"),
            ("cha_MainProgramNo", "21"), ("cha_VersionNo", "N'17.06d'"), ("cha_MenuNo", "N'42110'"),
            ("cha_MikroSpecial1", "N''"), ("cha_MikroSpecial2", "N''"), ("cha_MikroSpecial3", "N''"),
            ("cha_ExternalProgramType", "0"), ("cha_ExternalProgramId", "N''"), ("cha_Hash", "0"),
            ("cha_firmano", "0"), ("cha_subeno", "0"),
            ("cha_evrak_tip", "1"), ("cha_evrakno_seri", "@seri"), ("cha_evrakno_sira", "@sira"),
            ("cha_satir_no", "@satirNo"),
            ("cha_tarihi", "@gun"), ("cha_tip", "1"), ("cha_cinsi", "@cinsi"),
            ("cha_normal_Iade", "0"), ("cha_tpoz", "0"), ("cha_ticaret_turu", "0"),
            ("cha_belge_no", "N''"), ("cha_belge_tarih", "@gun"), ("cha_aciklama", "@aciklama"),
            ("cha_satici_kodu", "@satici"), ("cha_EXIMkodu", "N''"),
            ("cha_projekodu", "N''"), ("cha_yat_tes_kodu", "N''"),
            ("cha_cari_cins", "0"), ("cha_kod", "@cari"), ("cha_ciro_cari_kodu", "N''"),
            ("cha_d_cins", "0"), ("cha_d_kur", "1"), ("cha_altd_kur", "1"), ("cha_grupno", "0"),
            ("cha_srmrkkodu", "@srm"),
            ("cha_kasa_hizmet", "4"), ("cha_kasa_hizkod", "@kasa"),
            ("cha_karsidcinsi", "0"), ("cha_karsid_kur", "1"), ("cha_karsidgrupno", "0"),
            ("cha_karsisrmrkkodu", "@srm"),
            ("cha_miktari", "0"), ("cha_birimfiyat", "0"),
            ("cha_meblag", "@tutar"), ("cha_aratoplam", "@tutar"),
            ("cha_vade", "@vade"), ("cha_Vade_Farki_Yuz", "0"),
            ("cha_ft_iskonto1", "0"), ("cha_ft_iskonto2", "0"), ("cha_ft_iskonto3", "0"),
            ("cha_ft_iskonto4", "0"), ("cha_ft_iskonto5", "0"), ("cha_ft_iskonto6", "0"),
            ("cha_ft_masraf1", "0"), ("cha_ft_masraf2", "0"), ("cha_ft_masraf3", "0"), ("cha_ft_masraf4", "0"),
            ("cha_isk_mas1", "0"), ("cha_isk_mas2", "0"), ("cha_isk_mas3", "0"), ("cha_isk_mas4", "0"),
            ("cha_isk_mas5", "0"), ("cha_isk_mas6", "0"), ("cha_isk_mas7", "0"), ("cha_isk_mas8", "0"),
            ("cha_isk_mas9", "0"), ("cha_isk_mas10", "0"),
            ("cha_sat_iskmas1", "0"), ("cha_sat_iskmas2", "0"), ("cha_sat_iskmas3", "0"),
            ("cha_sat_iskmas4", "0"), ("cha_sat_iskmas5", "0"), ("cha_sat_iskmas6", "0"),
            ("cha_sat_iskmas7", "0"), ("cha_sat_iskmas8", "0"), ("cha_sat_iskmas9", "0"), ("cha_sat_iskmas10", "0"),
            ("cha_yuvarlama", "0"), ("cha_StFonPntr", "0"), ("cha_stopaj", "0"),
            ("cha_savsandesfonu", "0"), ("cha_avansmak_damgapul", "0"),
            ("cha_vergipntr", "0"), ("cha_vergisiz_fl", "0"),
            ("cha_otvtutari", "0"), ("cha_otvvergisiz_fl", "0"), ("cha_oiv_pntr", "0"),
            ("cha_oivtutari", "0"), ("cha_oiv_vergi", "0"), ("cha_oivergisiz_fl", "0"),
            ("cha_fis_tarih", "@gun"), ("cha_fis_sirano", "@fisSira"), ("cha_trefno", "@trefno"),
            ("cha_sntck_poz", "0"), ("cha_reftarihi", "'18991230'"), ("cha_istisnakodu", "0"),
            ("cha_pos_hareketi", "0"),
            ("cha_meblag_ana_doviz_icin_gecersiz_fl", "0"),
            ("cha_meblag_alt_doviz_icin_gecersiz_fl", "0"),
            ("cha_meblag_orj_doviz_icin_gecersiz_fl", "0"),
            ("cha_sip_uid", "'00000000-0000-0000-0000-000000000000'"),
            ("cha_kirahar_uid", "'00000000-0000-0000-0000-000000000000'"),
            ("cha_vardiya_tarihi", "'18991230'"), ("cha_vardiya_no", "0"), ("cha_vardiya_evrak_ti", "0"),
            ("cha_ebelge_turu", "0"), ("cha_tevkifat_toplam", "0"), ("cha_e_islem_turu", "0"),
            ("cha_fatura_belge_turu", "0"), ("cha_diger_belge_adi", "N''"), ("cha_uuid", "N''"),
            ("cha_adres_no", "0"), ("cha_vergifon_toplam", "0"),
            ("cha_ilk_belge_tarihi", "'18991230'"), ("cha_ilk_belge_doviz_kuru", "0"),
            ("cha_HareketGrupKodu1", "N''"), ("cha_HareketGrupKodu2", "N''"), ("cha_HareketGrupKodu3", "N''"),
            ("cha_ebelgeno_seri", "N''"), ("cha_ebelgeno_sira", "0"),
            ("cha_hubid", "N''"), ("cha_hubglbid", "N''"),
            ("cha_bsba_e_belge_mi", "0"), ("cha_eticaret_kanal_kodu", "N''"),
            ("cha_hizli_satis_kasa_no", "0"), ("cha_ebelge_Islemturu", "0"), ("cha_tevkifat_sifirlandi_fl", "0"),
        };
        // Appends cha_vergi1 through cha_vergi20, each with value 0; the bounds are inclusive, so
        // i runs from 1 to 20 and adds exactly twenty pairs. Changing the bound changes both the
        // column string and the value string together, so they stay aligned.
        for (int i = 1; i <= 20; i++)
        {
            cha.Add(($"cha_vergi{i}", "0"));
        }
        // Appends cha_ilave_edilecek_kdv1 through cha_ilave_edilecek_kdv20 in the same way, twenty
        // more pairs all set to 0, placed after the cha_vergi columns.
        for (int i = 1; i <= 20; i++)
        {
            cha.Add(($"cha_ilave_edilecek_kdv{i}", "0"));
        }
        // Added after both loops, so it is the last cha column and its value is the last entry in
        // the cha value string.
        cha.Add(("cha_efatura_belge_tipi", "0"));

        // Pairs for the sck table, built and joined the same way as cha. The row takes its own
        // identity from @sckguid, not @guid. It links back to the same document through @trefno,
        // @seri, @sira, @cari and @kasa, the last also used by cha_kasa_hizkod. Its due date is
        // bound from @vadeGun, a different parameter from the @vade used by cha_vade, so the two
        // can be supplied separately.
        var sck = new List<(string Col, string Val)>
        {
            ("sck_Guid", "@sckguid"), ("sck_DBCno", "0"), ("sck_SpecRECno", "0"), ("sck_iptal", "0"),
            ("sck_fileid", "54"), ("sck_hidden", "0"), ("sck_kilitli", "0"), ("sck_degisti", "0"), ("sck_checksum", "0"),
            ("sck_create_user", "@mu"), ("sck_create_date", "@now"),
            ("sck_lastup_user", "@mu"), ("sck_lastup_date", "@now"),
            ("sck_special1", "N''"), ("sck_special2", "N''"), ("sck_special3", "N''"),
            ("sck_MainProgramNo", "21"), ("sck_VersionNo", "N'17.06d'"), ("sck_MenuNo", "N'71100'"),
            ("sck_MikroSpecial1", "N''"), ("sck_MikroSpecial2", "N''"), ("sck_MikroSpecial3", "N''"),
            ("sck_ExternalProgramType", "0"), ("sck_ExternalProgramId", "N''"), ("sck_Hash", "0"),
            ("sck_firmano", "0"), ("sck_subeno", "0"),
            ("sck_tip", "@scktip"), ("sck_refno", "@trefno"), ("sck_bankano", "N''"),
            ("sck_borclu", "@borclu"), ("sck_vdaire_no", "@vdaire"), ("sck_vade", "@vadeGun"),
            ("sck_tutar", "@tutar"), ("sck_doviz", "0"), ("sck_odenen", "0"), ("sck_degerleme_islendi", "0"),
            ("sck_banka_adres1", "@banka"), ("sck_sube_adres2", "@sube"),
            ("sck_borclu_tel", "N''"), ("sck_hesapno_sehir", "@sehir"), ("sck_no", "@cekno"),
            ("sck_duzen_tarih", "@duzenTarih"),
            ("sck_sahip_cari_cins", "0"), ("sck_sahip_cari_kodu", "@cari"), ("sck_sahip_cari_grupno", "0"),
            ("sck_nerede_cari_cins", "4"), ("sck_nerede_cari_kodu", "@kasa"), ("sck_nerede_cari_grupno", "0"),
            ("sck_ilk_hareket_tarihi", "@gun"), ("sck_ilk_evrak_seri", "@seri"),
            ("sck_ilk_evrak_sira_no", "@sira"), ("sck_ilk_evrak_satir_no", "0"),
            ("sck_son_hareket_tarihi", "@gun"), ("sck_doviz_kur", "1"), ("sck_sonpoz", "0"),
            ("sck_imza", "@sckimza"), ("sck_srmmrk", "@srm"), ("sck_kesideyeri", "@kesideyeri"),
            ("Sck_TCMB_Banka_kodu", "N''"), ("Sck_TCMB_Sube_kodu", "N''"), ("Sck_TCMB_il_kodu", "N''"),
            ("SckTasra_fl", "0"), ("sck_projekodu", "N''"),
            ("sck_masraf1", "0"), ("sck_masraf1_isleme", "0"), ("sck_masraf2", "0"), ("sck_masraf2_isleme", "0"),
            ("sck_odul_katkisi_tutari", "0"), ("sck_servis_komisyon_tutari", "0"), ("sck_erken_odeme_faiz_tutari", "0"),
            ("sck_odul_katkisi_tutari_islendi_fl", "0"), ("sck_servis_komisyon_tutari_islendi_fl", "0"),
            ("sck_erken_odeme_faiz_tutari_islendi_fl", "0"), ("sck_kredi_karti_tipi", "0"),
            ("sck_taksit_sayisi", "0"), ("sck_kacinci_taksit", "0"),
            ("sck_uye_isyeri_no", "N''"), ("sck_kredi_karti_no", "N''"), ("sck_provizyon_kodu", "N''"),
        };

        // Each fis entry carries one column name and two values, one for a cari row and one for a
        // banka row, so one column string serves two value strings. The rows differ in identity
        // (@yevGuidCari or @yevGuidBanka), account (@cariMuh or @bankaMuh), line number and
        // description. fis_meblag0 to fis_meblag2 use SQL unary minus on the cari side, so the two
        // rows carry opposite amounts: with @tutar at 150, the cari row gets -150 and the banka
        // row 150, and the pair sums to zero. Both rows share @fisSira, @yevmiye and @guid, which
        // places them in the same fis and points them at the same cha row.
        var fis = new List<(string Col, string ValCari, string ValBanka)>
        {
            ("fis_Guid", "@yevGuidCari", "@yevGuidBanka"), ("fis_DBCno", "0", "0"), ("fis_SpecRECno", "0", "0"), ("fis_iptal", "0", "0"),
            ("fis_fileid", "2", "2"), ("fis_hidden", "0", "0"), ("fis_kilitli", "0", "0"), ("fis_degisti", "0", "0"), ("fis_checksum", "0", "0"),
            ("fis_create_user", "@mu", "@mu"), ("fis_create_date", "@now", "@now"),
            ("fis_lastup_user", "@mu", "@mu"), ("fis_lastup_date", "@now", "@now"),
            ("fis_special1", "N''", "N''"), ("fis_special2", "N''", "N''"), ("fis_special3", "N''", "N''"),
            ("fis_MainProgramNo", "21", "21"), ("fis_VersionNo", "N'17.07a'", "N'17.07a'"), ("fis_MenuNo", "N'42110'", "N'42110'"),
            ("fis_MikroSpecial1", "N''", "N''"), ("fis_MikroSpecial2", "N''", "N''"), ("fis_MikroSpecial3", "N''", "N''"),
            ("fis_ExternalProgramType", "0", "0"), ("fis_ExternalProgramId", "N''", "N''"), ("fis_Hash", "0", "0"),
            ("fis_firmano", "0", "0"), ("fis_subeno", "0", "0"),
            ("fis_maliyil", "@maliyil", "@maliyil"), ("fis_tarih", "@fisGun", "@fisGun"), ("fis_sira_no", "@fisSira", "@fisSira"),
            ("fis_tur", "1", "1"),
            ("fis_hesap_kod", "@cariMuh", "@bankaMuh"), ("fis_satir_no", "@fisSatirCari", "@fisSatirBanka"),
            ("fis_aciklama1", "@aciklamaCari", "@aciklamaBanka"),
            ("fis_meblag0", "-@tutar", "@tutar"), ("fis_meblag1", "-@tutar", "@tutar"), ("fis_meblag2", "-@tutar", "@tutar"),
            ("fis_meblag3", "0", "0"), ("fis_meblag4", "0", "0"), ("fis_meblag5", "0", "0"), ("fis_meblag6", "0", "0"),
            ("fis_sorumluluk_kodu", "@srm", "@srm"),
            ("fis_ticari_tip", "2", "2"), ("fis_ticari_uid", "@guid", "@guid"), ("fis_kurfarkifl", "0", "0"),
            ("fis_ticari_evraktip", "1", "1"),
            ("fis_tic_evrak_seri", "@seri", "@seri"), ("fis_tic_evrak_sira", "@sira", "@sira"), ("fis_tic_belgeno", "N''", "N''"),
            ("fis_tic_belgetarihi", "@gun", "@gun"), ("fis_yevmiye_no", "@yevmiye", "@yevmiye"), ("fis_katagori", "0", "0"),
            ("fis_evrak_DBCno", "0", "0"), ("fis_fmahsup_tipi", "0", "0"), ("fis_fozelmahkod", "N''", "N''"),
            ("fis_grupkodu", "N''", "N''"), ("fis_aktif_pasif", "0", "0"), ("fis_proje_kodu", "N''", "N''"),
            ("fis_HareketGrupKodu1", "N''", "N''"), ("fis_HareketGrupKodu2", "N''", "N''"), ("fis_HareketGrupKodu3", "N''", "N''"),
            ("fis_ticari_hubid", "N''", "N''"), ("fis_ticari_hubglbid", "N''", "N''"),
        };

        // Joins each projection with a comma and space, so the first three cha pairs give
        // "cha_Guid, cha_DBCno, cha_SpecRecNo" and "@guid, 0, 0". The tuple order is cha columns,
        // cha values, sck columns, sck values, fis columns, fis cari values, fis banka values;
        // callers reading by position depend on this order. FvCari and FvBanka both pair with the
        // single Fis column string, so they must keep the same length as it. Every call builds the
        // lists again and returns new strings.
        return (
            string.Join(", ", cha.Select(c => c.Col)), string.Join(", ", cha.Select(c => c.Val)),
            string.Join(", ", sck.Select(c => c.Col)), string.Join(", ", sck.Select(c => c.Val)),
            string.Join(", ", fis.Select(c => c.Col)), string.Join(", ", fis.Select(c => c.ValCari)), string.Join(", ", fis.Select(c => c.ValBanka))
        );
    }
}
