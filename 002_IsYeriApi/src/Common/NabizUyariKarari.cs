/*
 * Turns health measurements into alert rows and decides, on each later round, whether a changed
 * fingerprint should be reported again. Sec reads one NabizUyariGirdisi snapshot plus threshold
 * arguments and builds the alerts. Each alert's ParmakIzi is shaped so that IzDegisimi can compare
 * the fingerprint reported last time with the current one. Most counts in alert text are shown as
 * Kova buckets, and every body passes through Kirp, which collapses whitespace and caps it at 300
 * characters. Blocked invoice queue items get their own text from EngelUyarisi, which fits the
 * cause into the space that is left using HataAyrintisi, NedenOzeti and Kisalt.
 */
using System.Linq;

namespace IsYeriApi.Common
{
    /// <summary>
    /// Sistem Nabzı uyarı satırlarının kararları: adetleri kovaya çevirme, bildirilen iz ile
    /// şimdiki iz arasındaki değişimin türü ve durgun fatura kuyruğu uyarısının metni.
    /// Ekrana gerçek adet yazılmaz, yalnız kova yazılır.
    /// </summary>
    public static class NabizUyariKarari
    {
        /// <summary>
        /// Default minute, count and hour values whose names match Sec's threshold parameters; Sec
        /// itself takes the thresholds as arguments and does not read these constants.
        /// </summary>
        public const int VarsayilanSessizlikEsigiDakika = 45;
        public const int VarsayilanSunucuHatasiEsigi = 5;
        public const int VarsayilanElleDuraklamaHatirlatmaSaat = 4;

        /// <summary>Fatura kuyruğunda ilerleme olmadan geçmesine izin verilen varsayılan süre (dakika).</summary>
        public const int VarsayilanFaturaKayitsizDakika = 10;

        /// <summary>Fatura kuyruğu durgunluğu için varsayılan süre (saat).</summary>
        public const int VarsayilanFaturaDurgunlukSaat = 3;

        /// <summary>Uyarı gövdesinin azami uzunluğu.</summary>
        private const int GovdeSiniri = 300;

        // ============================================================= KOVALAR

        public static string Kova(int adet)
        {
            // Thresholds are tested from largest to smallest, so the first match wins: 250 gives
            // "200+", 9 gives "10-", and zero or negative counts also give "10-". These strings
            // must stay identical to the Kovalar array, because api_5xx fingerprints are compared
            // by their index there.
            if (adet >= 1000) return "1000+";
            if (adet >= 200) return "200+";
            if (adet >= 50) return "50+";
            if (adet >= 10) return "10+";
            return "10-";
        }

        // ============================================================== SEÇİM

        /// <summary>
        /// Ölçümlerden şu an açık olması gereken uyarılar. Her uyarının izi, bir sonraki turda
        /// <see cref="IzDegisimi"/> ile karşılaştırılacak biçimdedir (sayaçlar "adet|şekil", sunucu
        /// hataları kova).
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<NabizUyarisi> Sec(
            NabizUyariGirdisi g, System.DateTime simdiUtc, int sessizlikEsigiDakika, int sunucuHatasiEsigi,
            int elleDuraklamaHatirlatmaSaat, int faturaDurgunlukSaat, int faturaKayitsizDakika)
        {
            var uyarilar = new System.Collections.Generic.List<NabizUyarisi>();

            // The pattern requires a non-null measurement that is both valid and blocked. The
            // fingerprint holds only the table name, so changing wait times in milliseconds leave
            // it unchanged, and IzDegisimi then returns Sus.
            if (g.Kilit is { Gecerli: true, Bloklandi: true } kilit)
                uyarilar.Add(new NabizUyarisi("sql_kilit", "K|" + (kilit.Tablo ?? ""), "SQL kilidi",
                    Kirp($"{kilit.Tablo ?? "Bir tablo"} kilitli: okuma {kilit.NolocksuzMs} ms bekledi (kilitsiz {kilit.NolockMs} ms)"
                        + (string.IsNullOrWhiteSpace(kilit.Bloklayan) ? ". " : $"; kilitleyen {kilit.Bloklayan}. ")
                        + "Uzun süren işlemi bitirin ya da kapatın.")));

            // The e-irsaliye checks run only when settings exist. The pause alert and the silence
            // alert exclude each other, but the sequence, gap and GİB number checks below run
            // either way.
            if (g.AyarVar)
            {
                if (g.Duraklatildi)
                {
                    // Elle duraklatma bilinçlidir: yalnız hatırlatma süresi dolunca uyarılır.
                    var elle = ElleDuraklatildi(g.DuraklatmaNedeni);
                    // A pause that is not manual alerts at once. A manual pause alerts only when
                    // DuraklatmaUtc is known and old enough: with a 4 hour reminder, a pause from
                    // 3 hours ago is quiet and one from 5 hours ago alerts. A manual pause with no
                    // timestamp never alerts. Every manual reason maps to the fingerprint
                    // "D|ELLE", so editing the reason text does not count as a change.
                    if (!elle || (g.DuraklatmaUtc is { } t && simdiUtc - t >= System.TimeSpan.FromHours(elleDuraklamaHatirlatmaSaat)))
                        uyarilar.Add(new NabizUyarisi("eirsaliye_duraklatma", "D|" + (elle ? "ELLE" : g.DuraklatmaNedeni ?? ""),
                            EIrsaliyeDuraklatmaMetni.Baslik,
                            Kirp((g.DuraklatmaUtc is { } d ? SureMetni(simdiUtc - d) + " önce: " : "") + EIrsaliyeDuraklatmaMetni.Govde(g.DuraklatmaNedeni))));
                }
                else if (g.Otomatik && (g.SonKosuUtc is null || simdiUtc - g.SonKosuUtc.Value >= System.TimeSpan.FromMinutes(sessizlikEsigiDakika)))
                {
                    // Runs only for automatic sending. A queue that has never run (null
                    // SonKosuUtc) counts as silent, and its text drops the duration.
                    uyarilar.Add(new NabizUyarisi("eirsaliye_sessizlik", "S", "e-İrsaliye gönderimi sessiz",
                        Kirp(g.SonKosuUtc is { } s
                            ? $"Gönderim kuyruğu {SureMetni(simdiUtc - s)}dır koşmadı. API servisinin çalıştığını denetleyin."
                            : "Gönderim kuyruğu hiç koşmadı. API servisinin çalıştığını denetleyin.")));
                }

                // The fingerprint is "count|series" so that SayacIzi can split it back into a
                // number and the "|series" shape.
                if (g.SiraUyumsuz > 0)
                    uyarilar.Add(new NabizUyarisi("eirsaliye_sira_kaymasi", $"{g.SiraUyumsuz}|{g.Seri}", "e-İrsaliye sıra kayması",
                        Kirp($"{g.Seri} serisinde {Kova(g.SiraUyumsuz)} belge GİB'e farklı sırayla gitti. Sistem Nabzı'ndan bakın.")));

                // The permanent gap count is used when it is supplied; otherwise the raw gap count
                // is used.
                var bosluk = g.KaliciBosluk ?? g.Bosluk;
                if (bosluk > 0)
                    uyarilar.Add(new NabizUyarisi("eirsaliye_bosluk", $"{bosluk}|{g.Seri}", "e-İrsaliye numara boşluğu",
                        Kirp($"{g.Seri} serisinde {Kova(bosluk)} numara boşluğu var. Boşluğu kapatmadan sonraki belgeler gönderilmez.")));

                // The fingerprint is "total|last document". When SonBelge is null, its shape is
                // just "|".
                if (g.GibNo is { Var: true } gib)
                    uyarilar.Add(new NabizUyarisi("eirsaliye_gib_no", $"{gib.Toplam}|{gib.SonBelge}", "e-İrsaliye GİB numarası uyuşmuyor",
                        Kirp($"Son {gib.PencereSaat} saatte {Kova(gib.Toplam)} belgenin GİB numarası beklenenden farklı"
                            + (gib.SonBelge is null ? ". " : $" (son: {gib.SonBelge}, GİB {gib.SonGibNo}, beklenen {gib.SonBeklenen}). ")
                            + "Mikro'daki e-irsaliye numarasını denetleyin.")));
            }

            // A threshold of zero or less turns this alert off. The fingerprint is the bucket, not
            // the raw count, so a move from 6 to 9 errors stays "10-" and IzDegisimi returns Sus.
            if (g.SunucuHatasi >= sunucuHatasiEsigi && sunucuHatasiEsigi > 0)
                uyarilar.Add(new NabizUyarisi("api_5xx", Kova(g.SunucuHatasi), "API sunucu hataları",
                    Kirp($"Son saatte {Kova(g.SunucuHatasi)} istek sunucu hatasıyla (5xx) döndü. API günlüğüne bakın.")));

            if (g.FaturaKuyrugu is { } fk)
            {
                // A blocker older than faturaDurgunlukSaat takes priority. A younger blocker falls
                // through to the general stale check below, which can still fire. Both alerts use
                // the same code, but their fingerprints start with "B|" and "K|", so a switch
                // between them is a change that the default case reports.
                if (fk.EngelVar && simdiUtc - fk.Engel!.BaslangicUtc >= System.TimeSpan.FromHours(faturaDurgunlukSaat))
                    uyarilar.Add(EngelUyarisi(fk.Engel, simdiUtc));
                else if (fk.Var && !fk.Duraklatildi
                         && (fk.SonKosuUtc is null || simdiUtc - fk.SonKosuUtc.Value >= System.TimeSpan.FromMinutes(faturaKayitsizDakika)))
                    uyarilar.Add(new NabizUyarisi("fatura_kuyruk_durgun", "K|" + (fk.Belge ?? ""), "Fatura kuyruğu ilerlemiyor",
                        Kirp($"Fatura kuyruğunda {Kova(fk.Bekleyen)} belge bekliyor; kuyruk "
                            + (fk.SonKosuUtc is { } k ? SureMetni(simdiUtc - k) + "dır koşmadı." : "hiç koşmadı.")
                            + (fk.BeklemeNedeni is null ? "" : " " + fk.BeklemeNedeni))));
            }

            // The alerts come back in the order the checks run: lock, e-irsaliye, 5xx, invoice
            // queue.
            return uyarilar;
        }

        // ============================================================ DEĞİŞİM

        /// <summary>
        /// Bildirilen iz ile ŞİMDİKİ iz arasındaki değişimin karar türü.
        ///
        /// SUS — iz aynı, ya da sunucu hatası kovası küçüldü.
        ///
        /// SESSIZKAYDET — e-irsaliye sayacı aynı şekilde kalıp azaldı.
        ///
        /// BİLDİR — artış, şekil farkı, okunamayan iz ya da tanınmayan kural.
        /// </summary>
        public static NabizIzDegisimi IzDegisimi(string kod, string bildirilen, string yeni)
        {
            // Identical fingerprints, compared ordinally, are always quiet, whatever the code.
            if (string.Equals(bildirilen, yeni, System.StringComparison.Ordinal)) return NabizIzDegisimi.Sus;

            switch (kod)
            {
                case "eirsaliye_sira_kaymasi":
                case "eirsaliye_bosluk":
                {
                    // Any fingerprint that cannot be parsed, or whose shape differs, is reported.
                    // For example, "5|A" to "3|A" has the same shape and a lower count, so it is
                    // recorded silently. "5|A" to "7|A" is reported, and so is "5|A" to "5|B".
                    if (!SayacIzi(bildirilen, out int eski, out string sekil1)
                        || !SayacIzi(yeni, out int yeniSayi, out string sekil2)
                        || !string.Equals(sekil1, sekil2, System.StringComparison.Ordinal)) return NabizIzDegisimi.Bildir;
                    return yeniSayi < eski ? NabizIzDegisimi.SessizKaydet : NabizIzDegisimi.Bildir;
                }

                case "api_5xx":
                {
                    // Works on bucket positions. "10+" to "50+" (index 1 to 2) is reported, "200+"
                    // to "50+" is quiet, and a string that is not a bucket (index -1) is reported.
                    int bilden = System.Array.IndexOf(Kovalar, bildirilen);
                    int yenid = System.Array.IndexOf(Kovalar, yeni);
                    if (bilden < 0 || yenid < 0) return NabizIzDegisimi.Bildir;
                    return yenid > bilden ? NabizIzDegisimi.Bildir : NabizIzDegisimi.Sus;
                }

                // The lock, pause, silence, GİB number and invoice queue alerts land here, so any
                // fingerprint change for them is reported.
                default:
                    return NabizIzDegisimi.Bildir;
            }
        }

        /// <summary>
        /// İZ → (sayı, ŞEKİL). Şekil = ilk '|'dan itibaren kalan kısım; '|' yoksa boş.
        /// </summary>
        private static bool SayacIzi(string iz, out int sayi, out string ek)
        {
            // The shape keeps the '|' itself: "12|A" gives 12 and "|A". NumberStyles.None rejects
            // signs and spaces, so "-3|A" fails to parse.
            int ayrac = iz.IndexOf('|');
            ek = ayrac < 0 ? "" : iz.Substring(ayrac);
            return int.TryParse(ayrac < 0 ? iz : iz.Substring(0, ayrac),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out sayi);
        }

        /// <summary>
        /// KALICI boşluk sayısı: eşiği aşan ve kapatma planı uygulanamayan boşluklar.
        /// Kaynak: <see cref="IrsaliyeBoslukPlani.Bosluklar"/>.
        /// </summary>
        public static int KaliciBoslukSayisi(System.Collections.Generic.IReadOnlyList<IrsaliyeNo> belgeler, int esik)
        {
            // Counts each value from Bosluklar that is at least esik and for which Planla reports
            // no applicable closing plan.
            return IrsaliyeBoslukPlani.Bosluklar(belgeler).Count(
                b => b >= esik && !IrsaliyeBoslukPlani.Planla(b, belgeler).Uygulanabilir);
        }

        /// <summary>Duraklatma nedeni "ELLE" ile başlıyorsa elle duraklatılmıştır.</summary>
        private static bool ElleDuraklatildi(string neden) =>
            neden != null && neden.TrimStart().StartsWith("ELLE", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>"10 dakika" / "4 saat" / "2 gün".</summary>
        public static string SureMetni(System.TimeSpan sure)
        {
            // Negative spans are clamped, so a future timestamp reads as "0 dakika". The cast
            // truncates: 119 minutes gives "1 saat" and 47 hours gives "1 gün".
            if (sure < System.TimeSpan.Zero) sure = System.TimeSpan.Zero;
            if (sure.TotalMinutes < 60) return $"{(int)sure.TotalMinutes} dakika";
            if (sure.TotalHours < 24) return $"{(int)sure.TotalHours} saat";
            return $"{(int)sure.TotalDays} gün";
        }

        /// <summary>
        /// Metni kırpar; kesilirse sonuna '…' konur.
        /// </summary>
        private static string Kisalt(string metin, int azami)
        {
            // A cut result is azami-1 characters plus '…', or shorter if TrimEnd removes trailing
            // spaces. azami must be at least 1; the callers pass floors of 20 or 30.
            string t = metin.Trim();
            if (t.Length <= azami) return t;
            return t.Substring(0, azami - 1).TrimEnd() + "…";
        }

        private static string Kirp(string metin)
        {
            // Splitting with a null separator splits on any whitespace, so newlines and runs of
            // spaces become single spaces before the 300 character cap.
            string t = string.Join(' ', metin.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries));
            return t.Length <= GovdeSiniri ? t : t.Substring(0, GovdeSiniri - 1).TrimEnd() + "…";
        }

        // ============================================================ DURGUNLUK

        /// <summary>
        /// Kuyruğu durduran belge için uyarı: ne oldu, ne zamandır, arkasında kaç fatura
        /// bekliyor ve ne yapılmalı.
        /// </summary>
        private static NabizUyarisi EngelUyarisi(FaturaKuyrukEngeli engel, System.DateTime simdiUtc)
        {
            string belge = engel.Belge.Trim();
            string sure = SureMetni(simdiUtc - engel.BaslangicUtc);

            // Belge numarasının son '-' işaretinden önceki kısmı seri adı olarak kullanılır.
            int tire = belge.LastIndexOf('-');
            // The series name is taken as the text before the last '-': "ABC-123" gives "ABC
            // serisinde". A dash at index 0, or no dash at all, gives "Aynı seride".
            string arkaOzeti = tire > 0 ? belge.Substring(0, tire) + " serisinde" : "Aynı seride";
            string arkada = engel.Arkada > 0
                ? $"{arkaOzeti} {engel.Arkada} fatura onun arkasında bekliyor. "
                : "";

            string govde;
            if (engel.Tur == FaturaKuyrukEngelTuru.Hata)
            {
                string okunan = HataAyrintisi(engel.Neden);
                string cozum = okunan == null
                    ? "Mikro'nun yanıtı API log'unda; hatayı giderip kuyrukta 'yeniden sıraya al' deyin."
                    : "Hatayı giderip kuyrukta 'yeniden sıraya al' deyin.";
                string govdeOnce = $"{belge} {sure} önce HATA verdi, kuyrukta HATA'da bekliyor. ";
                // The cause gets what remains of 300 after the fixed parts, the "Son hata: " label
                // and 2 characters for ". ", but never less than 30. Long fixed parts can
                // therefore push the body past the cap, and Kirp at the end cuts it. TrimEnd('.')
                // stops a double period before the appended ". ".
                string neden = okunan == null
                    ? ""
                    : "Son hata: " + Kisalt(okunan, System.Math.Max(30,
                        GovdeSiniri - govdeOnce.Length - arkada.Length - cozum.Length - "Son hata: ".Length - 2)).TrimEnd('.') + ". ";
                govde = govdeOnce + neden + arkada + cozum;
            }
            else
            {
                string cozum = engel.Tur switch
                {
                    FaturaKuyrukEngelTuru.EFaturaKaydiYok => "Mikro'da belgenin e-faturasını oluşturun ya da Mikro'dan gönderin; kuyruk kendiliğinden sürer.",
                    FaturaKuyrukEngelTuru.CariAdresiEksik => "Mikro'da carinin kartını tamamlayın; kuyruk kendiliğinden sürer.",
                    FaturaKuyrukEngelTuru.SubeSeriUyumsuz => "Mikro'da şubeyi ya da e-belge türünü düzeltin; kuyruk kendiliğinden sürer.",
                    FaturaKuyrukEngelTuru.MuhasebeFisiUyumsuz => "Mikro'da faturayı açıp kaydedin (fiş yenilenir); kuyruk kendiliğinden sürer.",
                    _ => "Sistem Nabzı'ndan bakın.",
                };
                string zaman = " (" + sure + " önce takıldı). ";
                string yedekNeden = engel.Tur switch
                {
                    FaturaKuyrukEngelTuru.EFaturaKaydiYok => belge + " için Mikro'da e-fatura kaydı yok",
                    FaturaKuyrukEngelTuru.CariAdresiEksik => belge + " için alıcı cari kartında eksik bilgi var",
                    FaturaKuyrukEngelTuru.SubeSeriUyumsuz => belge + " şube/seri uyumsuz",
                    _ => belge + " muhasebe fişi faturayla tutmuyor",
                };
                // This is the room left for the cause text once the time, the waiting count and
                // the remedy are placed.
                int yer = GovdeSiniri - zaman.Length - arkada.Length - cozum.Length;
                // For a missing e-invoice record, the fixed sentence is always used and
                // engel.Neden is ignored.
                string neden = engel.Tur == FaturaKuyrukEngelTuru.EFaturaKaydiYok
                    ? yedekNeden
                    : NedenOzeti(engel.Neden, yer, yedekNeden);
                // The document number is put in front only when the cause does not already contain
                // it, ignoring case.
                if (!neden.Contains(belge, System.StringComparison.OrdinalIgnoreCase))
                    neden = belge + ": " + Kisalt(neden, System.Math.Max(20, yer - belge.Length - 2));
                govde = neden + zaman + arkada + cozum;
            }

            // The fingerprint holds only the document, so the same blocker growing older is not
            // reported again, while a different blocking document is.
            return new NabizUyarisi(
                Kod: "fatura_kuyruk_durgun",
                ParmakIzi: "B|" + belge,
                Baslik: "Fatura kuyruğu ilerlemiyor",
                Detay: Kirp(govde));
        }

        /// <summary>
        /// Hata nedeninden "Fatura gönderilemedi." ve "Mikro:" öneklerini atar; "=>" zinciri varsa
        /// yalnız son halkayı bırakır ("Şematron" ile başlıyorsa bu işaret korunur).
        /// </summary>
        private static string HataAyrintisi(string neden)
        {
            // Example: "Fatura gönderilemedi. Mikro: X => Y" gives "Y", and "Şematron ... => Z"
            // gives "Şematron: Z". Null is returned for blank input or for text that is empty once
            // the prefixes are removed; the caller then picks the remedy that points to the API
            // log.
            if (string.IsNullOrWhiteSpace(neden)) return null;
            string t = string.Join(' ', neden.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries));
            const string gonderilemediOneki = "Fatura gönderilemedi.";
            if (t.StartsWith(gonderilemediOneki, System.StringComparison.OrdinalIgnoreCase))
                t = t.Substring(gonderilemediOneki.Length).Trim();
            const string miropOneki = "Mikro:";
            if (t.StartsWith(miropOneki, System.StringComparison.OrdinalIgnoreCase))
                t = t.Substring(miropOneki.Length).Trim();
            if (t.Length == 0) return null;
            const string ok = "=>";
            int o = t.LastIndexOf(ok, System.StringComparison.Ordinal);
            // A trailing "=>" with nothing after it leaves the whole text as it is.
            if (o >= 0 && o + ok.Length < t.Length)
            {
                string son = t.Substring(o + ok.Length).Trim();
                t = t.StartsWith("Şematron", System.StringComparison.OrdinalIgnoreCase)
                    ? "Şematron: " + son : son;
            }
            return t;
        }

        /// <summary>
        /// Nedenden azami uzunluğa sığan ilk tam cümleleri alır; hiç cümle sığmazsa metni kırpar,
        /// neden boşsa yedeği döner.
        /// </summary>
        private static string NedenOzeti(string neden, int azami, string yedek)
        {
            if (string.IsNullOrWhiteSpace(neden)) return yedek;
            string t = string.Join(' ', neden.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries));
            string ozet = "";
            // Sentences are added while the joined text fits. With azami 30, "Adres eksik. Vergi
            // no hatalı. Ek" gives "Adres eksik. Vergi no hatalı" (28 characters), because adding
            // ". Ek" would make 32. The loop stops at the first sentence that does not fit, even
            // if a later one would.
            foreach (string cumle in t.Split(". ", System.StringSplitOptions.RemoveEmptyEntries))
            {
                string aday = ozet.Length == 0 ? cumle : ozet + ". " + cumle;
                if (aday.Length > azami) break;
                ozet = aday;
            }
            // When not even the first sentence fits, the whole text is cut with Kisalt, to no less
            // than 20 characters.
            return ozet.Length > 0
                ? ozet.TrimEnd('.')
                : Kisalt(t, System.Math.Max(azami, 20));
        }

        /// <summary>
        /// Kept in ascending order so that a larger index means a larger bucket, as api_5xx relies
        /// on.
        /// </summary>
        private static readonly string[] Kovalar = { "10-", "10+", "50+", "200+", "1000+" };
    }

    /// <summary>Sistem Nabzı'nın uyarı satırı — ham adet ekrana yazılmaz.</summary>
    public sealed record NabizUyarisi(
        string Kod,
        string ParmakIzi,
        string Baslik,
        string Detay);

    /// <summary>
    /// Uyarı kararına giren ölçümler.
    /// </summary>
    public sealed record NabizUyariGirdisi(
        bool AyarVar,
        bool Otomatik,
        bool Duraklatildi,
        string DuraklatmaNedeni,
        System.DateTime? DuraklatmaUtc,
        System.DateTime? SonKosuUtc,
        int SiraUyumsuz,
        int Bosluk,
        string Seri,
        int SunucuHatasi,
        string SonKosuSonuc = null,
        KilitOlcumu Kilit = null,
        GibNoUyusmazligi GibNo = null,
        int? BoslukEsigi = null,
        int? KaliciBosluk = null,
        FaturaKuyrukDurgunlugu FaturaKuyrugu = null);
}
