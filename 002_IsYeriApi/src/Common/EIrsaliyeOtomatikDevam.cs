namespace IsYeriApi.Common;

/// <summary>
/// E-İrsaliye kuyruğunun "sessiz düşme" ve "geri yazılmadı" durmalarından
/// otomatik devam edilip edilemeyeceğine karar veren seçim mantığı.
/// </summary>
public static class EIrsaliyeOtomatikDevam
{
    /// <summary>
    /// Devam edilebilecek "sessiz düşme" duraklatma nedeni bu önekle başlar.
    /// </summary>
    public const string SessizDusmeOneki = "SESSİZ DÜŞME:";

    /// <summary>
    /// Sessiz düşme için kullanılan hata kodu.
    /// </summary>
    public const string YanikHataKodu = "SESSIZ_DUSME";

    /// <summary>
    /// Duraklatma nedeni sessiz düşme ise, durum doğrulandıysa ve güncel bir
    /// neden kalmadıysa kuyruk devam edebilir.
    /// </summary>
    public static bool DevamEdilebilir(string? duraklatmaNedeni, bool dogrulandi, string? guncelNeden)
        => duraklatmaNedeni != null
            && duraklatmaNedeni.StartsWith(SessizDusmeOneki, StringComparison.Ordinal)
            && dogrulandi
            && guncelNeden == null;

    /// <summary>
    /// Mikro'da gönderilmiş ama DB'ye geri yazılmamış evrak için duraklatma
    /// nedenindeki imza: seri + sıra.
    /// </summary>
    public static string GeriYazilmadiImzasi(string seri, int sira)
        => $"{seri}-{sira} gönderilemedi (mikro=True, db=False)";

    /// <summary>
    /// Duraklatma nedeni tam bu evrakın geri yazılmadı imzasını taşıyorsa devam edilebilir.
    /// </summary>
    public static bool GeriYazmaIcinDevamEdilebilir(string? duraklatmaNedeni, string seri, int sira)
        => duraklatmaNedeni != null
            && duraklatmaNedeni.Contains(GeriYazilmadiImzasi(seri, sira), StringComparison.Ordinal);
}
