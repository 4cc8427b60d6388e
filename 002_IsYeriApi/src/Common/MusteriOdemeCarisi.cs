/*
 * Builds the SQL text that decides which customer account (cari) a logged-in customer may pay
 * against, and the title shown for it. The private set query lists reachable cari codes, but its
 * outer CROSS JOIN returns zero rows unless the user is active, has role musteri, and has a linked
 * cari that is neither cancelled nor hidden. DogrulayanSorgu embeds that set and accepts
 * @seciliCariKod only if the code starts with 120. and is an allowed GR pair, or the tax numbers
 * match, or the linked cari has no tax number. SecenSorgu embeds the same set and returns at most
 * two candidates, with the linked cari first. Both queries expect @kullaniciId and take their
 * titles from MusteriSrmrkSuzgeci.UnvanIfadesi.
 */
namespace IsYeriApi.Common;

/// <summary>
/// Müşteri ödemesinde kullanılacak carinin doğrulanması ve seçimi.
/// </summary>
public static class MusteriOdemeCarisi
{
    /// <summary>Kullanıcının erişebildiği carilerin kodları (tek kolon); <c>@kullaniciId</c> bekler.</summary>
    private const string CariKumesi = @"
        SELECT mck.cari_kod
        FROM dbo.CARI_HESAPLAR mck
        CROSS JOIN (
            SELECT TOP 1
                   LTRIM(RTRIM(ISNULL(kc.cari_vdaire_no, N''))) AS vno,
                   kc.cari_kod                                  AS bagli_kod,
                   LTRIM(RTRIM(ISNULL(k.srmrk_kodu, N'')))      AS srmrk
            FROM dbo.APP_KULLANICILAR k
            INNER JOIN dbo.CARI_HESAPLAR kc ON kc.cari_kod = k.cari_kod
            WHERE k.id = @kullaniciId
              AND k.aktif = 1
              AND k.rol = N'musteri'
              AND k.cari_kod IS NOT NULL
              AND kc.cari_iptal = 0
              AND kc.cari_hidden = 0
        ) mkb
        WHERE mck.cari_iptal = 0
          AND mck.cari_hidden = 0
          AND (
                -- (A) GR HESABI: yalnız bağlı cari. Vergi no ve ek-vergi-no dalları BİLİNÇLİ
                --     olarak kapalı — GR carilerinin hepsi aynı firmanın (ORNEK TIC) kopyası ve
                --     aynı vergi numarasını taşıyor; dal açık kalsaydı küme tüm GR'yi kapsardı.
                (mkb.srmrk <> N'' AND mck.cari_kod = mkb.bagli_kod)

                -- (B) NORMAL HESAP: GR carileri DIŞLANIR (kural değişmedi) + mevcut üç dal.
             OR (
                  mkb.srmrk = N''
                  AND mck.cari_kod NOT LIKE '120.20.0001%'
                  AND (
                        mck.cari_kod = mkb.bagli_kod
                     OR (
                          mkb.vno <> N''
                          AND REPLACE(mkb.vno, LEFT(mkb.vno, 1), N'') <> N''
                          AND LTRIM(RTRIM(ISNULL(mck.cari_vdaire_no, N''))) = mkb.vno
                        )
                     OR EXISTS (
                          SELECT 1
                          FROM dbo.APP_KULLANICI_VERGI_NOLARI mkv
                          CROSS APPLY (
                              SELECT LTRIM(RTRIM(ISNULL(mkv.vergi_no, N''))) AS vno
                          ) mkn
                          WHERE mkv.kullanici_id = @kullaniciId
                            AND mkv.aktif = 1
                            AND mkn.vno <> N''
                            AND REPLACE(mkn.vno, LEFT(mkn.vno, 1), N'') <> N''
                            AND LTRIM(RTRIM(ISNULL(mck.cari_vdaire_no, N''))) = mkn.vno
                        )
                  )
                )

                -- (C) SONRADAN EKLENEN GR MERKEZLERİ — hesaba AÇIKÇA bağlanmış (cari, merkez)
                --     çiftlerinin carileri. Kendi cari hesabı olan bir müşteri aynı zamanda GR
                --     kovasından da alışveriş yapıyorsa ikinci bir kullanıcı adı vermek yerine
                --     mevcut hesabına merkez eklenir.
                --
                -- ⚠ KOL (A) VE (B)'NİN DIŞINDA, ÜST SEVİYEDE — üçü de bağımsız:
                --   • (B)'nin içine konsaydı ölü kalırdı: (B) hem `mkb.srmrk = N''` ile GR'ye
                --     bağlı hesapları dışlıyor hem `NOT LIKE '120.20.0001%'` ile GR carisini
                --     zaten kesiyor.
                --   • (A)'nın içine konsaydı yalnız GR'ye bağlı hesaplarda çalışırdı; oysa asıl
                --     kullanım NORMAL cariye bağlı hesaba merkez eklemek.
                --
                -- ⚠ AYRI BİR SELECT'İ BİRLEŞTİREREK YAZILMAZ (küme birleştirme operatörü):
                --   bu sorgunun fail-closed kilidi dış CROSS JOIN'dir (mkb boşsa TÜM sonuç
                --   sıfır satır). Birleştirilen bir dal o şemsiyenin DIŞINA çıkar ve hesap
                --   pasifken bile cari döndürürdü. Kural testle kilitli: sabitin METNİ
                --   aranıyor (MusteriEndpointsIntegrationTests) — bu yüzden buradaki bir
                --   YORUM bile o operatörün adını harfiyle içeremez.
                --
                -- SM eşleşmesi BURADA ARANMAZ ve aranmamalı: bu parça yalnız HANGİ CARİLER
                -- sorusunu cevaplıyor (tek kolon sözleşmesi). Satırları merkeze indiren şey
                -- MusteriSrmrkSuzgeci'dir ve o, kümeyi gömen her sorguya ayrıca ekleniyor.
             OR EXISTS (
                  SELECT 1
                  FROM dbo.APP_KULLANICI_GR_MERKEZLERI mkg
                  WHERE mkg.kullanici_id = @kullaniciId
                    AND mkg.cari_kod = mck.cari_kod
                    AND LTRIM(RTRIM(ISNULL(mkg.srmrk_kodu, N''))) <> N''
                )
          )";

    /// <summary>GR carisinde bir merkez seçildiyse unvan olarak o, değilse türetilen unvan.</summary>
    public static string UnvanSecimeGore(string cariKod, string secilenSrmrk, string turetilenUnvan)
    {
        // MusteriGrCiftleri.GrKoduMu is checked first, and the || short-circuits, so the chosen
        // centre is only inspected for a GR code. A non-GR code always gets the derived title,
        // whatever centre was sent. A GR code with a null, empty or whitespace-only selection,
        // such as "  ", also falls back to turetilenUnvan. In that case the title stays whatever
        // the caller derived, for example from the SQL title expression, rather than a blank
        // string.
        if (!MusteriGrCiftleri.GrKoduMu(cariKod) || string.IsNullOrWhiteSpace(secilenSrmrk))
            return turetilenUnvan;
        // The chosen centre is returned exactly as passed, without trimming. A selection of " M1 "
        // therefore becomes the title with its spaces intact. This method does not compare the
        // value with the user's allowed (cari, centre) pairs. It only decides which of the two
        // strings to use as the title.
        return secilenSrmrk;
    }

    /// <summary>İstemcinin seçtiği cari (<c>@seciliCariKod</c>) bu kullanıcı için ödenebilir mi?</summary>
    public static readonly string DogrulayanSorgu = $@"
        SELECT TOP 1
               km.cari_kod,
               {MusteriSrmrkSuzgeci.UnvanIfadesi("km.cari_kod", "c.cari_unvan1")} AS cari_unvan
        FROM ({CariKumesi}) km
        INNER JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = km.cari_kod
        OUTER APPLY (
            SELECT TOP 1 bc.cari_vdaire_no
            FROM dbo.APP_KULLANICILAR k
            INNER JOIN dbo.CARI_HESAPLAR bc ON bc.cari_kod = k.cari_kod
            WHERE k.id = @kullaniciId AND k.aktif = 1 AND k.rol = N'musteri'
        ) bagli
        WHERE km.cari_kod LIKE '120.%'
          AND km.cari_kod = @seciliCariKod
          AND (
                -- (GR) KİMLİK BURADA VERGİ NO DEĞİL, (cari, merkez) ÇİFTİDİR. GR kova carisi
                -- şemsiyeyi işleten firmanın vergi numarasını taşır ve müşterininkiyle ASLA
                -- eşitlenemez (üretimde: kova 120.20.0001 → 1111111111, müşteri 120.20.1197
                -- → 2222222222). Yani vergi no eşitliği GR'de bir kimlik testi değil, ölçüsüz
                -- bir REDDİR; GR hesabına kart ödemesi bu satır yüzünden hiç yapılamıyordu.
                --
                -- Bu dal KÜMEYİ GENİŞLETMİYOR: EXISTS yalnız ZATEN kümede olan bir koda
                -- uygulanıyor ve o kod, bu kullanıcının izinli GR çifti (sorgu @kullaniciId
                -- + rol='musteri' + aktif=1 ile kilitli). Kümeye yeni cari sokmuyor, var olan
                -- bir cari için YANLIŞ ölçütü devre dışı bırakıyor.
                --
                -- Paranın doğru müşteriye yazılmasını sağlayan şey burada değil, tahsilatın
                -- SORUMLULUK MERKEZİ damgasında. O damga olmadan bu dal AÇILMAMALI.
                --
                -- DAMGANIN KAYNAĞI DEĞİŞTİ (24.08.2026) — eski kural, merkezin token'dan
                -- türetilmesi ve istemciden gelenin EZİLMESİYDİ. Kova artık aynı hesaba birden
                -- fazla merkez taşıyabildiği için türetme her zaman mümkün değil; yeni kural:
                -- (⚠ bu metin @-dizesi içinde: çift tırnak KULLANMAYIN, dizeyi kapatır.)
                --   • tek merkez  → sunucu türetir (davranış birebir eski hâli),
                --   • çoklu + seçim var → istemcinin seçimi izinli çift kümesine karşı
                --     DOĞRULANIR, sonra damgalanır (ham kabul YOK),
                --   • çoklu + seçim yok → 409 merkez_gerekli; istek YAZILMAZ.
                -- Üçünün de tek uygulaması IAuthScopeService.MerkezCozAsync'tir.
                EXISTS (
                    SELECT 1 FROM ({MusteriSrmrkSuzgeci.IzinliCiftler}) grc
                    WHERE grc.cari_kod = km.cari_kod
                )
             OR LTRIM(RTRIM(ISNULL(bagli.cari_vdaire_no, N''))) = N''
             OR LTRIM(RTRIM(c.cari_vdaire_no)) = LTRIM(RTRIM(bagli.cari_vdaire_no))
          )";

    /// <summary>Seçim yapılmadığında ödeme carisi adayları; bağlı cari önce gelir (en çok iki satır).</summary>
    public static readonly string SecenSorgu = $@"
        SELECT TOP 2
               km.cari_kod,
               {MusteriSrmrkSuzgeci.UnvanIfadesi("km.cari_kod", "c.cari_unvan1")} AS cari_unvan,
               CASE WHEN km.cari_kod = kul.cari_kod THEN 0 ELSE 1 END AS oncelik
        FROM ({CariKumesi}) km
        INNER JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = km.cari_kod
        OUTER APPLY (
            SELECT TOP 1 k.cari_kod
            FROM dbo.APP_KULLANICILAR k
            WHERE k.id = @kullaniciId AND k.aktif = 1 AND k.rol = N'musteri'
        ) kul
        WHERE km.cari_kod LIKE '120.%'
        ORDER BY oncelik, km.cari_kod";
}
