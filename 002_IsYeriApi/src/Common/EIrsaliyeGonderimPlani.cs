namespace IsYeriApi.Common;

/// <summary>
/// Bir yürütme turunun gönderim kararı: gönderilecek belgeler, varsa engel
/// metni, parti tavanına takılıp takılmadığı, doldurulması gereken seri
/// boşluğu ve olgun olup da zincir koptuğu için bekleyen belge sayısı.
/// </summary>
public sealed record EIrsaliyeGonderimKarari(
    IReadOnlyList<EIrsaliyeAday> Gonderilecekler,
    string? Engel,
    bool TavanaTakildi,
    int? DoldurulacakBosluk = null,
    int? BeklemedeKalanOlgun = null);

/// <summary>
/// E-İrsaliye gönderim sırası planı — saf fonksiyon (I/O yok); entegratöre
/// hangi belgenin hangi sırayla gideceği buradan geçer. GİB tarafındaki
/// numaralar entegratörün gönderim sırasına göre verilen artan sayılardır;
/// bir belgenin gönderimini ATLAMAK, sonraki tüm belgelerin numarasını
/// kaydırır. Bu yüzden bekleyen kuyruğun HİÇBİR evrağı atlanmaz: ya en
/// eskiden en yeniye gönderilir ya da hiç gönderilmez (duraklar, rapor eder).
/// </summary>
public static class EIrsaliyeGonderimPlani
{
    /// <summary>
    /// Matbu işaretli evrak için üretilen engel metni bu önekle başlar.
    /// </summary>
    public const string MatbuOneki = "MATBU İŞARETLİ:";

    /// <summary>
    /// Bekleyen adaylardan, BİR SONRAKİ yürütme turunda gönderilecekleri seçer.
    /// Gönderim SADECE kesinleşmiş sırayla yapılır:
    ///   1. <paramref name="barajSira"/>'den eski belgeler asla gitmez.
    ///   2. Olgunlaşmamış belge zinciri durdurur — ondan sonrası asla geçilmez.
    ///   3. Tavan: bir parti en fazla <paramref name="partiTavani"/> belge.
    ///   4. Seri + sıra kapısı: son GİB sırasından sonraki belge
    ///      <paramref name="seriNumaralari"/> içinde aranır; yoksa boşluk
    ///      doldurulmak üzere bildirilir, GİB numarası almışsa ya da gönderilmeye
    ///      hazır ilk belge o değilse gönderim durur.
    ///   5. Partideki bir belge Şematron'a takılacaksa gönderim durur.
    /// Bu fonksiyon saf ve deterministiktir; I/O yapmaz.
    /// </summary>
    public static EIrsaliyeGonderimKarari Sec(
        IReadOnlyList<EIrsaliyeAday> bekleyenler,
        int barajSira,
        int olgunlasmaSaat,
        int partiTavani,
        DateTime simdiYerel,
        int sonGibSira = 0,
        IReadOnlyList<IrsaliyeNo>? seriNumaralari = null)
    {
        // A cap of zero or below turns sending off entirely and returns a blocking message.
        if (partiTavani <= 0)
            return new EIrsaliyeGonderimKarari(Array.Empty<EIrsaliyeAday>(), "Parti tavanı 0 — gönderim kapalı.", false);

        // Notes below the floor are dropped here. Sorting by Sira is what enforces oldest-first
        // regardless of input order.
        var siraliBekleyenler = bekleyenler
            .Where(b => b.Sira >= barajSira)
            .OrderBy(b => b.Sira)
            .ToList();

        if (siraliBekleyenler.Count == 0)
            return new EIrsaliyeGonderimKarari(Array.Empty<EIrsaliyeAday>(), null, false);

        // The threshold is a whole day: with olgunlasmaSaat 24 at 10:00 on the 5th, only notes cut
        // on or before the 4th are ready, whatever their time of day.
        DateTime esikGun = simdiYerel.AddHours(-olgunlasmaSaat).Date;
        // TakeWhile stops at the first note that is not yet mature, so a later mature note never
        // jumps ahead of an earlier immature one. Skipping would shift every later GİB number.
        var hazir = siraliBekleyenler.TakeWhile(b => b.KesimYerel.Date <= esikGun).ToList();
        // This counts every mature note, including those behind the break. The difference from
        // hazir is reported as notes held back because the chain broke.
        int toplamOlgun = siraliBekleyenler.Count(b => b.KesimYerel.Date <= esikGun);

        if (hazir.Count == 0)
            return new EIrsaliyeGonderimKarari(Array.Empty<EIrsaliyeAday>(), null, false);

        var beklemedeKalan = hazir.Count == toplamOlgun ? null : (int?)(toplamOlgun - hazir.Count);

        // Seri + sıra kapısı: tablo okunduysa buradan gel.
        // Tablo boşsa (yeni kurulum / okunabilirlik sorunu) eski davranış.
        if (sonGibSira > 0 && seriNumaralari is { Count: > 0 } && sonGibSira + 1 >= barajSira)
        {
            int beklenen = sonGibSira + 1;
            var satir = seriNumaralari.FirstOrDefault(x => x.Sira == beklenen);
            // No series row for the expected number means a numbering gap. Nothing is sent, and
            // the gap number is returned so it can be filled first.
            if (satir == null)
            {
                return new EIrsaliyeGonderimKarari(
                    Array.Empty<EIrsaliyeAday>(),
                    null, false,
                    DoldurulacakBosluk: beklenen);
            }

            // If the expected document already holds a GİB number, the two counters have drifted
            // apart, so sending stops for manual attention.
            if (satir.GibSira > 0)
            {
                return new EIrsaliyeGonderimKarari(
                    Array.Empty<EIrsaliyeAday>(),
                    $"HİZA BOZUK: sıradaki GİB numarası {beklenen} olmalı ama {beklenen} numaralı "
                    + $"evrak zaten GİB {satir.GibSira} almış. İki sayaç birbirinden ayrılmış; "
                    + "gönderim durdu, insan bakmalı.",
                    false);
            }

            // The expected document is already marked sent but its GİB number is not recorded yet.
            // The round waits quietly, with no blocking message.
            if (satir.Gonderildi)
            {
                return new EIrsaliyeGonderimKarari(Array.Empty<EIrsaliyeAday>(), null, false);
            }

            // The expected document exists but is not the first ready one, for example immature or
            // below the floor. Sending a later one would take its number.
            if (hazir[0].Sira != beklenen)
            {
                string iadeNotu = satir.Iade ? " (bu evrak bir İADE irsaliyesidir)" : "";
                return new EIrsaliyeGonderimKarari(
                    Array.Empty<EIrsaliyeAday>(),
                    $"HİZA KAPISI: son GİB numarası {sonGibSira}, sıradaki evrak {beklenen} olmalı; "
                    + $"oysa gönderilmeye hazır ilk evrak {hazir[0].Sira}. {beklenen} numaralı belge "
                    + $"seride var ama gönderilebilir durumda değil{iadeNotu} (olgunlaşmamış, baraj "
                    + "altı, öksüz veya iptal olabilir). Atlamak sırayı kalıcı kaydırır — durduk.",
                    false);
            }
        }

        // Only a strict excess counts as hitting the cap; exactly partiTavani ready notes fill one
        // batch with TavanaTakildi false.
        bool tavanaTakildi = hazir.Count > partiTavani;
        var gonderilecekler = tavanaTakildi ? hazir.Take(partiTavani).ToList() : hazir;

        // A single failing note in the batch blocks the whole batch, not just itself, because
        // sending those before it and skipping it would still shift numbering.
        foreach (var aday in gonderilecekler)
        {
            string? sematron = SematronEngeli(aday);
            if (sematron != null)
            {
                return new EIrsaliyeGonderimKarari(
                    Array.Empty<EIrsaliyeAday>(),
                    sematron,
                    false);
            }
        }

        return new EIrsaliyeGonderimKarari(gonderilecekler, null, tavanaTakildi,
            BeklemedeKalanOlgun: beklemedeKalan);
    }

    /// <summary>Cari kodu olan ama alıcı unvanı (2) boş belge.</summary>
    public static bool AliciAdiEksik(EIrsaliyeAday aday)
        => aday.CariKod is { Length: > 0 } && string.IsNullOrWhiteSpace(aday.AliciUnvan2);

    /// <summary>
    /// Belge Şematron'a takılacaksa kullanıcıya dönen engel metni; yoksa null.
    /// </summary>
    public static string? SematronEngeli(EIrsaliyeAday aday)
    {
        // The date check runs before the carrier check, so a note with both problems reports only
        // the date issue.
        string? tarihEngeli = TarihEngeli(aday);
        if (tarihEngeli != null)
            return tarihEngeli;

        if (!aday.TasimaBilgisiYok)
            return null;

        return $"Evrak {aday.Sira} Şematron'a takılır: taşıyıcı firma ve şoför bilgisi (ad, soyad, "
            + "TCKN) tamamen BOŞ — Mikro 'DriverPerson veya CarrierParty alanlarından en az biri dolu "
            + "olmalı' der. API bu hatayı 'gönderildi' diye yutar, belge entegratöre hiç düşmez ve ETTN "
            + "yanar. Mikro'da evrağın taşıyıcı firması (alıcı kendisi taşıyorsa alıcının cari kodu) ya "
            + "da şoförü girilip kuyruk devam ettirilmeli. Belge yeniden oluşturulduysa bilgi tekrar "
            + "girilmelidir.";
    }

    private static string? TarihEngeli(EIrsaliyeAday aday)
    {
        // If either date is missing, this check raises no block.
        if (aday.IrsaliyeTarihi is not { } duzenlenme || aday.SevkTarihi is not { } sevkiyat)
            return null;
        if (sevkiyat.Date >= duzenlenme.Date)
            return null;

        return $"Evrak {aday.Sira} Şematron'a takılır: sevk tarihi {sevkiyat:dd.MM.yyyy}, "
            + $"irsaliye tarihinden ({duzenlenme:dd.MM.yyyy}) ÖNCE. Mikro bu belgeyi kabul eder "
            + "gibi görünür ama entegratör düşürür ve GİB numarası kayar. Belgenin tarihleri "
            + "düzeltilip kuyruk devam ettirilmeli.";
    }

    /// <summary>
    /// Matbu işaretli evrak için engel metni; evrak matbu değilse null.
    /// <paramref name="damgaEksik"/> verilirse işaretin neden kaldırılamadığını anlatır.
    /// </summary>
    public static string? MatbuEngeli(EIrsaliyeAday aday, string? damgaEksik = null)
    {
        if (!aday.MatbuMu)
            return null;

        return $"{MatbuOneki} Evrak {aday.Sira} Mikro'da 'Matbu' (kâğıt irsaliye) olarak "
            + "işaretli; Mikro bu belgeyi e-İrsaliye olarak göndermez ('E-İrsaliye Gönderimi İçin Uygun "
            + "Evrak Değil!'). İşaret gönderimden önce otomatik kaldırılmaya çalışıldı ama kaldırılamadı: "
            + (damgaEksik ?? "evrak kilitli ya da uygulama SQL girişine STOK_HAREKETLERI (sth_matbu_fl) "
                + "UPDATE yetkisi verilmemiş (scripts\\grant-sth-matbu.sql).")
            + " Atlamak sonraki belgelerin GİB numarasını kaydırır. Mikro'da evrak açılıp Matbu işareti "
            + "elle kaldırılmalı, sonra kuyruk devam ettirilmeli.";
    }
}
