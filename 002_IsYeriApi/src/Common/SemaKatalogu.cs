/*
 * Holds, as static data, the list of application-owned database tables, each with its module tag,
 * the permission verbs it needs and, where given, a scope. It also holds the app views and the
 * grants each module needs on Mikro tables. Callers pick from Tablolar by scope through
 * OrtakTablolar and FirmaTablolari, and by module by passing each entry's tag and their
 * open-module set to ModulAcikMi. Nothing here changes after type initialization. Field
 * initializers run in textual order, so the column arrays must stay above MikroYetkileri, which
 * uses them.
 */
namespace IsYeriApi.Common;

/// <summary>
/// Uygulamanın (mobil uygulama) OWN olarak kullandığı SQL Server (Mikro DB) tablolarının
/// tek kaynak envanteri. Bir tablo buradaysa "bizim" tablomuzdur.
///
/// Modül kapısı: Çekirdek (Cekirdek) tablolar her zaman açıktır; diğer modüllerin
/// tabloları yalnız modül açıkken dikkate alınır (bkz. <see cref="ModulAcikMi"/>).
/// Ayrıca uygulama görünümleri ve modüllerin Mikro tablolarında ihtiyaç duyduğu
/// yetkiler de burada tutulur.
/// </summary>
public static class SemaKatalogu
{
    /// <summary>
    /// Module tag for the core group. ModulAcikMi compares against it with ordinal, case-sensitive
    /// string equality before it looks at the open-module set, so only the exact spelling
    /// "Cekirdek" gets the unconditional pass. A variant such as "cekirdek" is instead judged by
    /// the set's own comparer, like any other module.
    /// </summary>
    public const string Cekirdek = "Cekirdek";

    /// <summary>
    /// Name of the version table, kept as a constant so that the Tablolar entry and any other code
    /// that refers to it use one spelling. Its catalog entry asks only for SELECT. It passes no
    /// explicit scope argument, so it takes AppTablosu's default scope rather than Ortak, unlike
    /// most of its core neighbours.
    /// </summary>
    public const string SurumTablosu = "APP_SEMA_SURUM";

    /// <summary>
    /// Full verb set, written in the same comma-separated, space-free, upper-case form as the
    /// literal permission strings in Tablolar, so an entry using Hepsi yields the same tokens as
    /// one spelling all four verbs out. Because it is a const, its value is inlined wherever it is
    /// used, so its position among the static fields does not matter for Tablolar's initialization.
    /// </summary>
    private const string Hepsi = "SELECT,INSERT,UPDATE,DELETE";

    /// <summary>Kapsamı ortak olan tablolar.</summary>
    public static IReadOnlyList<AppTablosu> OrtakTablolar => [.. Tablolar.Where(t => t.Kapsam == TabloKapsami.Ortak)];

    /// <summary>
    /// Like OrtakTablolar, this is a property, not a cached field: every access re-filters Tablolar
    /// and builds a fresh list, so a caller that needs it repeatedly should keep the result. Only
    /// entries whose Kapsam equals Firma appear. An entry built without the fourth argument lands
    /// here only if AppTablosu's default scope is Firma. The Ortak and Firma lists together cover
    /// all of Tablolar only when no other TabloKapsami value is used.
    /// </summary>
    public static IReadOnlyList<AppTablosu> FirmaTablolari => [.. Tablolar.Where(t => t.Kapsam == TabloKapsami.Firma)];

    /// <summary>
    /// Returns true for Cekirdek before touching acikModuller, thanks to the short-circuiting ||,
    /// so for core tables the set may be empty or even null: ModulAcikMi("Cekirdek", {}) gives
    /// true. For any other module the answer is plain set membership under the set's comparer. For
    /// example, ModulAcikMi("Stok", {"Cari"}) is false and ModulAcikMi("Stok", {"Cari", "Stok"}) is
    /// true. A null set with a non-core module throws NullReferenceException.
    /// </summary>
    public static bool ModulAcikMi(string modul, IReadOnlySet<string> acikModuller)
        => modul == Cekirdek || acikModuller.Contains(modul);

    /// <summary>
    /// Each entry pairs a table name with its module tag, a comma-separated verb list and, where
    /// given, a scope. Grouping by module is only for reading, and the order carries no meaning in
    /// the code shown. Each table name appears once, so neither scope property yields the same
    /// table twice. Module tags are plain string literals and must match the names in the set given
    /// to ModulAcikMi under that set's comparer. The same spellings are reused in Gorunumler and
    /// MikroYetkileri.
    /// </summary>
    public static readonly IReadOnlyList<AppTablosu> Tablolar =
    [
        // ── Çekirdek (asla kapatılamaz) ──────────────────
        new AppTablosu("APP_KULLANICILAR", Cekirdek, "SELECT,INSERT,UPDATE", TabloKapsami.Ortak),
        new AppTablosu("APP_TOKENS", Cekirdek, Hepsi, TabloKapsami.Ortak),
        new AppTablosu("APP_ROL_YETKILERI", Cekirdek, "SELECT,INSERT,DELETE", TabloKapsami.Ortak),
        new AppTablosu("APP_KULLANICI_YONETIM_LOG", Cekirdek, "SELECT,INSERT", TabloKapsami.Ortak),
        new AppTablosu("APP_KULLANICI_CARILERI", Cekirdek, "SELECT"),
        new AppTablosu("APP_KULLANICI_EVENT_LOG", Cekirdek, "SELECT,INSERT,DELETE", TabloKapsami.Ortak),
        new AppTablosu("APP_API_KULLANIM_LOG", Cekirdek, "SELECT,INSERT,DELETE", TabloKapsami.Ortak),
        new AppTablosu("APP_DEVICE_TOKENS", Cekirdek, Hepsi, TabloKapsami.Ortak),
        new AppTablosu("APP_BILDIRIM_OKUMA", Cekirdek, Hepsi),
        new AppTablosu("APP_KAGIT_BITIRME_BILDIRIM", Cekirdek, Hepsi),
        new AppTablosu("APP_GERI_BILDIRIM", Cekirdek, Hepsi, TabloKapsami.Ortak),
        new AppTablosu("APP_GERI_BILDIRIM_MESAJ", Cekirdek, Hepsi, TabloKapsami.Ortak),
        new AppTablosu("APP_SISTEM_ASKI", Cekirdek, "SELECT,UPDATE", TabloKapsami.Ortak),
        new AppTablosu("APP_NABIZ_UYARI", Cekirdek, "SELECT,INSERT,UPDATE", TabloKapsami.Ortak),
        new AppTablosu("APP_LISANS", Cekirdek, "SELECT,UPDATE", TabloKapsami.Ortak),
        new AppTablosu(SurumTablosu, Cekirdek, "SELECT"),
        new AppTablosu("TCMB_DOVIZ_KURU", Cekirdek, "SELECT,INSERT,UPDATE", TabloKapsami.Ortak),
        new AppTablosu("STOK_DOLAR_MALIYET", Cekirdek, Hepsi),
        new AppTablosu("STOK_MALIYET_HAREKET_LOG", Cekirdek, "SELECT,INSERT,DELETE"),

        // ── Cari modülü ──────────────────────────────────
        new AppTablosu("APP_CARI_ACMA_LOG", "Cari", "SELECT,INSERT"),
        new AppTablosu("APP_CARI_NOT_LOG", "Cari", "SELECT,INSERT"),
        new AppTablosu("APP_ALIAS_SENKRON_LOG", "Cari", "SELECT,INSERT"),
        new AppTablosu("APP_ALIAS_SENKRON_DURUM", "Cari", "SELECT,INSERT,UPDATE"),
        new AppTablosu("APP_BELGE_CARI_TASIMA_LOG", "Cari", "SELECT,INSERT"),

        // ── Stok modülü ──────────────────────────────────
        new AppTablosu("APP_STOK_ACMA_LOG", "Stok", "SELECT,INSERT"),
        new AppTablosu("APP_MUADIL_GRUP", "Stok", Hepsi),
        new AppTablosu("APP_MUADIL_GRUP_KALEM", "Stok", Hepsi),
        new AppTablosu("APP_MUADIL_ONERI_RED", "Stok", "SELECT,INSERT,DELETE"),
        new AppTablosu("APP_FABRIKA_ENGEL", "Stok", "SELECT,INSERT,DELETE"),

        // ── Teklif modülü ────────────────────────────────
        new AppTablosu("APP_TEKLIF_DUZENLEME_LOG", "Teklif", "SELECT,INSERT"),

        // ── Sipariş modülü ───────────────────────────────
        new AppTablosu("APP_SIPARIS_AKSIYON_LOG", "Siparis", "SELECT,INSERT"),

        // ── İrsaliye modülü ──────────────────────────────
        new AppTablosu("APP_IRSALIYE", "Irsaliye", "SELECT,INSERT,UPDATE"),
        new AppTablosu("APP_EIRSALIYE_KUYRUK", "Irsaliye", "SELECT,INSERT,UPDATE"),
        new AppTablosu("APP_EIRSALIYE_AYAR", "Irsaliye", "SELECT,UPDATE"),

        // ── Fiyatlama modülü ─────────────────────────────
        new AppTablosu("APP_IRSALIYE_FIYATLAMA", "Fiyatlama", "SELECT,INSERT,UPDATE"),
        new AppTablosu("APP_IRSALIYE_FIYAT_SATIR", "Fiyatlama", Hepsi),
        new AppTablosu("APP_IRSALIYE_FIYAT_LOG", "Fiyatlama", "SELECT,INSERT"),
        new AppTablosu("APP_IRSALIYE_FIYAT_REVIZYON", "Fiyatlama", "SELECT,INSERT"),
        new AppTablosu("APP_IRSALIYE_FIYAT_REVIZYON_SATIR", "Fiyatlama", "SELECT,INSERT"),
        new AppTablosu("APP_FATURA_ILK_FIYAT", "Fiyatlama", "SELECT,INSERT"),
        new AppTablosu("APP_FIYATLAMA_BILDIRIM", "Fiyatlama", Hepsi),

        // ── Fatura modülü ────────────────────────────────
        new AppTablosu("APP_FATURA_GONDERIM_KUYRUK", "Fatura", "SELECT,INSERT,UPDATE"),
        new AppTablosu("APP_FATURA_GONDERIM_AYAR", "Fatura", "SELECT,UPDATE"),
        new AppTablosu("APP_FATURA_FIS_AYAR", "Fatura", "SELECT"),
        new AppTablosu("APP_FATURA_FIS_LOG", "Fatura", "SELECT,INSERT"),

        // ── Makbuz modülü ────────────────────────────────
        new AppTablosu("APP_TAHSILAT_MAKBUZ", "Makbuz", Hepsi),
        new AppTablosu("APP_TAHSILAT_MASRAF", "Makbuz", Hepsi),
        new AppTablosu("APP_TAHSILAT_KASA_KAPATMA", "Makbuz", Hepsi),
        new AppTablosu("APP_TAHSILAT_TESLIM", "Makbuz", Hepsi),
        new AppTablosu("APP_TAHSILAT_DEVIR", "Makbuz", Hepsi),
        new AppTablosu("APP_TAHSILAT_MAKBUZ_DUZELTME_LOG", "Makbuz", "SELECT,INSERT"),
        new AppTablosu("APP_TAHSILAT_BAGLANTI_SARTI", "Makbuz", Hepsi),
        new AppTablosu("APP_MAKBUZ_BILDIRIM", "Makbuz", Hepsi),

        // ── Çek/Senet modülü ─────────────────────────────
        new AppTablosu("APP_CEK_KARNE", "CekSenet", "SELECT,INSERT,UPDATE"),
        new AppTablosu("APP_CEK_KARNE_YAPRAK", "CekSenet", Hepsi),

        // ── Portal modülü ────────────────────────────────
        new AppTablosu("APP_PORTAL_HESAP_LOG", "Portal", "SELECT,INSERT"),
        new AppTablosu("APP_MUSTERI_BILGI_LOG", "Portal", "SELECT,INSERT"),
        new AppTablosu("APP_KULLANICI_VERGI_NOLARI", "Portal", "SELECT,INSERT,UPDATE"),
        new AppTablosu("APP_KULLANICI_GR_MERKEZLERI", "Portal", "SELECT,INSERT,DELETE"),

        // ── Portal modülü — taksit sınırları ──
        new AppTablosu("APP_POS_TAKSIT_TAVANI", "Portal", Hepsi),
        new AppTablosu("APP_POS_TAKSIT_LIMIT", "Portal", Hepsi),

        // ── POS modülü ───────────────────────────────────
        new AppTablosu("ODEME_ISLEMLERI", "Pos", "SELECT,INSERT,UPDATE"),
        new AppTablosu("BANKA_POS_AYAR", "Pos", Hepsi),
        new AppTablosu("APP_POS_BIN", "Pos", "SELECT", TabloKapsami.Ortak),
        new AppTablosu("APP_POS_BIN_ARALIK", "Pos", Hepsi, TabloKapsami.Ortak),
        new AppTablosu("APP_POS_BIN_SENKRON", "Pos", "SELECT,INSERT,UPDATE", TabloKapsami.Ortak),
        new AppTablosu("APP_POS_BANKA_EFT", "Pos", "SELECT"),
        new AppTablosu("APP_POS_KOMISYON", "Pos", Hepsi),
        new AppTablosu("APP_POS_KOMISYON_DAHIL", "Pos", Hepsi),

        // ── Mesajlaşma modülü ────────────────────────────
        new AppTablosu("APP_MESAJ_KONUSMA", "Mesajlasma", Hepsi, TabloKapsami.Ortak),
        new AppTablosu("APP_MESAJ_KONUSMA_UYE", "Mesajlasma", Hepsi, TabloKapsami.Ortak),
        new AppTablosu("APP_MESAJ", "Mesajlasma", Hepsi, TabloKapsami.Ortak),
        new AppTablosu("APP_MESAJ_OKUNDU", "Mesajlasma", Hepsi, TabloKapsami.Ortak),

        // ── Plasiyer modülü ──────────────────────────────
        new AppTablosu("APP_PLASIYER_GRUPLARI", "Plasiyer", "SELECT"),
        new AppTablosu("APP_PLASIYER_HEDEFLERI", "Plasiyer", "SELECT,INSERT,UPDATE"),

        // ── Kasa modülü ──────────────────────────────────
        new AppTablosu("APP_KASA_KATEGORI", "Kasa", Hepsi),
        new AppTablosu("APP_KASA_PERSONEL", "Kasa", Hepsi),
        new AppTablosu("APP_KASA_HAREKET", "Kasa", Hepsi),
        new AppTablosu("APP_KASA_PERSONEL_HAREKET", "Kasa", Hepsi),
        new AppTablosu("APP_KASA_SAYIM", "Kasa", Hepsi),
        new AppTablosu("APP_KASA_LOG", "Kasa", Hepsi),

        // ── Patron modülü ────────────────────────────────
        new AppTablosu("APP_ODEME_PLANI", "Patron", "SELECT,INSERT,UPDATE"),
    ];

    /// <summary>Uygulama görünümleri ve ait oldukları modül.</summary>
    public static readonly IReadOnlyList<(string Ad, string Modul)> Gorunumler =
    [
        ("APP_EIRSALIYE_BEKLEYEN_VW", "Irsaliye"),
    ];

    /// <summary>
    /// Price-related STOK_HAREKETLERI columns shared by two grants. The Irsaliye UPDATE list
    /// spreads them after its own eleven columns, for 23 in all. The Fiyatlama UPDATE list spreads
    /// them before sth_sip_uid, for 13 in all. Editing this array therefore changes the column
    /// grants of both modules. It must stay declared above MikroYetkileri: static field
    /// initializers run in textual order, and spreading an array that is not yet assigned would
    /// throw during type initialization.
    /// </summary>
    private static readonly string[] SthFiyatKolonlari =
    [
        "sth_birimfiyat", "sth_tutar", "sth_iskonto1", "sth_iskonto2", "sth_iskonto3", "sth_iskonto4",
        "sth_iskonto5", "sth_iskonto6", "sth_vergi", "sth_vergi_pntr", "sth_lastup_user", "sth_lastup_date",
    ];

    /// <summary>
    /// EVRAK_ACIKLAMALARI columns the Teklif module may update: the ten egk_evracik fields plus the
    /// two last-update stamps, twelve in all. Unlike SthFiyatKolonlari, it is handed to
    /// MikroYetkisi as the array itself rather than spread into a new collection. Like
    /// SthFiyatKolonlari, it must be declared before MikroYetkileri so that it is already assigned
    /// when that list is built.
    /// </summary>
    private static readonly string[] EgkKolonlari =
    [
        "egk_evracik1", "egk_evracik2", "egk_evracik3", "egk_evracik4", "egk_evracik5", "egk_evracik6",
        "egk_evracik7", "egk_evracik8", "egk_evracik9", "egk_evracik10", "egk_lastup_date", "egk_lastup_user",
    ];

    /// <summary>
    /// Modüllerin Mikro tablolarında ihtiyaç duyduğu yetkiler. UPDATE yetkisi yalnız
    /// listelenen kolonlar içindir; kolon listesi null ise yetki tablonun tamamına verilir.
    /// </summary>
    public static readonly IReadOnlyList<MikroYetkisi> MikroYetkileri =
    [
        // ── Cari modülü ──────────────────────────────────
        new MikroYetkisi("Cari", "CARI_HESAPLAR", "INSERT", null),
        new MikroYetkisi("Cari", "CARI_HESAPLAR", "UPDATE",
            ["cari_unvan2", "cari_lastup_date", "cari_lastup_user", "cari_efatura_fl", "cari_eirsaliye_fl",
             "cari_efatura_baslangic_tarihi", "cari_eirsaliye_baslangic_tarihi"]),
        new MikroYetkisi("Cari", "mye_TextData", "INSERT", null),
        new MikroYetkisi("Cari", "mye_TextData", "UPDATE", ["Data"]),
        new MikroYetkisi("Cari", "CARI_HESAP_ADRESLERI", "INSERT", null),
        new MikroYetkisi("Cari", "CARI_HESAP_ADRESLERI", "UPDATE",
            ["adr_efatura_alias", "adr_eirsaliye_alias", "adr_lastup_date"]),

        // ── Portal modülü ────────────────────────────────
        new MikroYetkisi("Portal", "CARI_HESAP_ADRESLERI", "UPDATE",
            ["adr_cadde", "adr_ilce", "adr_tel_no1", "adr_mahalle", "adr_sokak", "adr_Apt_No", "adr_lastup_date"]),
        new MikroYetkisi("Portal", "SIPARISLER", "INSERT", null),
        new MikroYetkisi("Portal", "SIPARISLER", "UPDATE", ["sip_kapat_fl", "sip_lastup_user", "sip_lastup_date"]),

        // ── Stok modülü ──────────────────────────────────
        new MikroYetkisi("Stok", "STOKLAR", "INSERT", null),

        // ── Teklif modülü ────────────────────────────────
        new MikroYetkisi("Teklif", "SIPARISLER", "INSERT", null),
        new MikroYetkisi("Teklif", "SIPARISLER", "DELETE", null),
        new MikroYetkisi("Teklif", "SIPARISLER", "UPDATE",
            ["sip_stok_kod", "sip_b_fiyat", "sip_miktar", "sip_miktar2", "sip_tutar",
             "sip_iskonto_1", "sip_iskonto_2", "sip_iskonto_3", "sip_iskonto_4", "sip_iskonto_5", "sip_iskonto_6",
             "sip_vergi", "sip_vergi_pntr", "sip_fiyat_liste_no", "sip_satirno", "sip_lastup_user", "sip_lastup_date"]),
        new MikroYetkisi("Teklif", "EVRAK_ACIKLAMALARI", "INSERT", null),
        new MikroYetkisi("Teklif", "EVRAK_ACIKLAMALARI", "UPDATE", EgkKolonlari),

        // ── Sipariş modülü ───────────────────────────────
        new MikroYetkisi("Siparis", "SIPARISLER", "UPDATE",
            ["sip_OnaylayanKulNo", "sip_kapat_fl", "sip_cagrilabilir_fl", "sip_lastup_user", "sip_lastup_date"]),
        new MikroYetkisi("Siparis", "SIPARISLER", "INSERT", null),
        new MikroYetkisi("Siparis", "SIPARISLER", "UPDATE",
            ["sip_miktar", "sip_miktar2", "sip_tutar", "sip_iskonto_1", "sip_iskonto_2", "sip_iskonto_3",
             "sip_iskonto_4", "sip_iskonto_5", "sip_iskonto_6", "sip_vergi"]),

        // ── İrsaliye modülü ──────────────────────────────
        new MikroYetkisi("Irsaliye", "STOK_HAREKETLERI", "INSERT", null),
        new MikroYetkisi("Irsaliye", "STOK_HAREKETLERI", "DELETE", null),
        new MikroYetkisi("Irsaliye", "STOK_HAREKETLERI", "UPDATE",
            ["sth_stok_kod", "sth_miktar", "sth_miktar2", "sth_iptal", "sth_aciklama", "sth_satirno",
             "sth_belge_no", "sth_kilitli", "sth_evrakno_sira", "sth_fiyat_liste_no", "sth_matbu_fl",
             .. SthFiyatKolonlari]),
        new MikroYetkisi("Irsaliye", "SIPARISLER", "UPDATE", ["sip_teslim_miktar", "sip_lastup_user", "sip_lastup_date"]),
        new MikroYetkisi("Irsaliye", "E_IRSALIYE_DETAYLARI", "INSERT", null),
        new MikroYetkisi("Irsaliye", "E_IRSALIYE_DETAYLARI", "UPDATE",
            ["eir_matbu_tarih", "eir_tipi", "eir_iptal", "eir_tasiyici_firma_kodu", "eir_gib_seri", "eir_gib_sira",
             "eir_evrakno_sira", "eir_gonderildi_fl", "eir_gonderim_tarihi", "eir_lastup_user", "eir_lastup_date"]),
        new MikroYetkisi("Irsaliye", "CARI_HESAPLAR", "UPDATE", ["cari_unvan2", "cari_lastup_user", "cari_lastup_date"]),

        // ── Fiyatlama modülü ─────────────────────────────
        new MikroYetkisi("Fiyatlama", "STOK_HAREKETLERI", "UPDATE", [.. SthFiyatKolonlari, "sth_sip_uid"]),
        new MikroYetkisi("Fiyatlama", "SIPARISLER", "UPDATE", ["sip_teslim_miktar", "sip_lastup_user", "sip_lastup_date"]),
        new MikroYetkisi("Fiyatlama", "CARI_HESAP_HAREKETLERI", "UPDATE",
            ["cha_vade", "cha_meblag", "cha_aratoplam", "cha_tevkifat_toplam",
             "cha_vergi1", "cha_vergi2", "cha_vergi3", "cha_vergi4", "cha_vergi5", "cha_vergi6", "cha_vergi7",
             "cha_vergi8", "cha_vergi9", "cha_vergi10", "cha_vergi11", "cha_vergi12", "cha_vergi13", "cha_vergi14",
             "cha_vergi15", "cha_vergi16", "cha_vergi17", "cha_vergi18", "cha_vergi19", "cha_vergi20",
             "cha_lastup_user", "cha_lastup_date"]),
        new MikroYetkisi("Fiyatlama", "E_FATURA_ISLEMLERI", "UPDATE",
            ["efi_OnaylayanKulNo", "efi_onaylama_tarihi", "efi_lastup_user", "efi_lastup_date"]),
        new MikroYetkisi("Fiyatlama", "EBELGE_EVRAK_HAREKETLERI", "INSERT", null),
        new MikroYetkisi("Fiyatlama", "EBELGE_EVRAK_HAREKETLERI", "UPDATE",
            ["ebh_iade_fat_no1", "ebh_iade_fat_tarihi1", "ebh_lastup_user", "ebh_lastup_date"]),

        // ── Fatura modülü ────────────────────────────────
        new MikroYetkisi("Fatura", "CARI_HESAP_HAREKETLERI", "UPDATE", ["cha_MikroSpecial1", "cha_kilitli", "cha_subeno"]),
        new MikroYetkisi("Fatura", "STOK_HAREKETLERI", "UPDATE", ["sth_subeno"]),
        new MikroYetkisi("Fatura", "MUHASEBE_FISLERI", "UPDATE", ["fis_subeno"]),

        // ── Makbuz modülü ────────────────────────────────
        new MikroYetkisi("Makbuz", "CARI_HESAP_HAREKETLERI", "INSERT", null),
        new MikroYetkisi("Makbuz", "CARI_HESAP_HAREKETLERI", "DELETE", null),
        new MikroYetkisi("Makbuz", "CARI_HESAP_HAREKETLERI", "UPDATE",
            ["cha_vade", "cha_meblag", "cha_aratoplam", "cha_aciklama", "cha_satir_no", "cha_lastup_user", "cha_lastup_date"]),
        new MikroYetkisi("Makbuz", "ODEME_EMIRLERI", "INSERT", null),
        new MikroYetkisi("Makbuz", "ODEME_EMIRLERI", "DELETE", null),
        new MikroYetkisi("Makbuz", "ODEME_EMIRLERI", "UPDATE",
            ["sck_vade", "sck_tutar", "sck_no", "sck_banka_adres1", "sck_sube_adres2", "sck_borclu",
             "sck_kesideyeri", "sck_lastup_user", "sck_lastup_date"]),
        new MikroYetkisi("Makbuz", "MUHASEBE_FISLERI", "INSERT", null),
        new MikroYetkisi("Makbuz", "MUHASEBE_FISLERI", "DELETE", null),
        new MikroYetkisi("Makbuz", "MUHASEBE_FISLERI", "UPDATE",
            ["fis_meblag0", "fis_meblag1", "fis_meblag2", "fis_aciklama1", "fis_satir_no", "fis_lastup_user", "fis_lastup_date"]),

        // ── POS modülü ───────────────────────────────────
        new MikroYetkisi("Pos", "CARI_HESAP_HAREKETLERI", "INSERT", null),
        new MikroYetkisi("Pos", "CARI_HESAP_HAREKETLERI", "DELETE", null),
        new MikroYetkisi("Pos", "ODEME_EMIRLERI", "INSERT", null),
        new MikroYetkisi("Pos", "ODEME_EMIRLERI", "DELETE", null),
        new MikroYetkisi("Pos", "MUHASEBE_FISLERI", "INSERT", null),
        new MikroYetkisi("Pos", "MUHASEBE_FISLERI", "DELETE", null),
    ];
}
