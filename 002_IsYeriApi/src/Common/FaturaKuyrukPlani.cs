namespace IsYeriApi.Common;

/// <summary>
/// Fatura kuyruğundaki bir satır için gönderim kararının plan hesabı.
/// Saf fonksiyon: <see cref="FaturaGonderimPlani"/> kararını kuyruk
/// adımına çevirir.
/// </summary>
public static class FaturaKuyrukPlani
{
    /// <summary>
    /// <paramref name="kapsam"/>, <paramref name="numaraOnaylandi"/> ve
    /// <paramref name="seriler"/> olduğu gibi <see cref="FaturaGonderimPlani"/>'na
    /// aktarılır. Gönderilebilir bir belgede önceki sıranın GİB numarası
    /// henüz yoksa beklenir.
    /// </summary>
    public static FaturaKuyrukKarari Karar(
        FaturaGonderimDurumu d,
        IReadOnlyList<string>? kapsam = null,
        bool numaraOnaylandi = false,
        FaturaSeriKapsami? seriler = null)
    {
        // The plan decision is taken first; this method only maps its obstacle to a queue step, so
        // the order of checks below decides which step wins.
        var karar = FaturaGonderimPlani.Karar(d, kapsam, numaraOnaylandi, seriler);

        // ZatenGonderildi and Iptal are checked before the temporary obstacles, so a sent or
        // cancelled document never turns into a wait.
        if (karar.Engel == FaturaGonderimEngeli.ZatenGonderildi)
            return new FaturaKuyrukKarari(FaturaKuyrukAdimi.ZatenGonderildi, karar.Gerekce);

        // İptal edilmiş belge → IptalEdilmis adımı.
        if (karar.Engel == FaturaGonderimEngeli.Iptal)
            return new FaturaKuyrukKarari(FaturaKuyrukAdimi.IptalEdilmis, karar.Gerekce);

        // Geçici engeller → Bekle (bir sonraki koşuda yeniden denenir).
        if (karar.Engel == FaturaGonderimEngeli.OncekiGonderilmedi)
            return FaturaKuyrukKarari.Bekle(karar.Gerekce ?? "Sıradaki önceki belge bekleniyor.");

        // Each temporary obstacle keeps the plan's reason when it has one; the fixed text is used
        // only when Gerekce is null.
        if (karar.Engel == FaturaGonderimEngeli.EFaturaKaydiYok)
            return FaturaKuyrukKarari.Bekle(karar.Gerekce ?? "Mikro'da belgenin e-fatura kaydı yok.");

        if (karar.Engel == FaturaGonderimEngeli.CariAdresiEksik)
            return FaturaKuyrukKarari.Bekle(karar.Gerekce ?? "Alıcı cari kartında gönderim bilgisi eksik.");

        if (karar.Engel == FaturaGonderimEngeli.SubeSeriUyumsuz)
            return FaturaKuyrukKarari.Bekle(karar.Gerekce ?? "Belgenin şubesi/e-belge türü serisine uymuyor.");

        if (karar.Engel == FaturaGonderimEngeli.MuhasebeFisiUyumsuz)
            return FaturaKuyrukKarari.Bekle(karar.Gerekce ?? "Muhasebe fişi faturayla tutmuyor.");

        if (karar.Engel == FaturaGonderimEngeli.GibNoTutmuyor)
            return FaturaKuyrukKarari.Bekle(karar.Gerekce ?? "GİB numarası tutmuyor — onay bekliyor.");

        if (karar.Engel == FaturaGonderimEngeli.GibNoBekleniyor)
            return FaturaKuyrukKarari.Bekle(karar.Gerekce ?? "Önceki belgenin GİB numarası bekleniyor.");

        // Any other obstacle that still forbids sending becomes Engelli, so it is not retried
        // automatically.
        if (!karar.Gonderilebilir)
            return new FaturaKuyrukKarari(FaturaKuyrukAdimi.Engelli, karar.Gerekce);

        // Belge gönderilebilir; önceki sıra gönderilmiş ama GİB numarası
        // henüz ERP'ye yazılmamışsa beklenir.
        int sonrakiSira;
        // With no previous sequence number, the document is sent without the GİB number check.
        if (d.OncekiSira is { } oncekiSira)
        {
            sonrakiSira = oncekiSira;
            // The previous document counts as sent, yet the next one waits until its GİB number is
            // present, e.g. with previous number 41 and no GİB number, the text names 41.
            if (d.OncekiGibNo is null)
                return FaturaKuyrukKarari.Bekle(
                    $"{d.Seri}-{sonrakiSira} gönderildi ama GİB numarası henüz ERP'ye yazılmadı — " +
                    "numara gelince sıradaki gönderilecek.");
        }
        return FaturaKuyrukKarari.Gonder();
    }
}
