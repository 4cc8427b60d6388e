namespace IsYeriApi.Common;

/// <summary>
/// Bir kuyruk satırı için <b>şu an</b> ne yapılmalı kararı.
/// </summary>
public enum FaturaKuyrukAdimi
{
    /// <summary>Gönder — sırası geldi, her şey tamam.</summary>
    Gonder,

    /// <summary>Geçici bekle — bir sonraki koşuda yeniden denenir.</summary>
    Bekle,

    /// <summary>Kalıcı engel — otomatik tekrar denenmez.</summary>
    Engelli,

    /// <summary>Zaten gönderilmiş.</summary>
    ZatenGonderildi,

    /// <summary>Silinmiş — Mikro'da kayıt yok.</summary>
    SilinmisNumara,

    /// <summary>İptal edilmiş.</summary>
    IptalEdilmis,

    /// <summary>Bitmiş — iş kalmadı.</summary>
    Tamamlandi
}

/// <summary>
/// Plan kararı: hangi adım + insanın okuyacağı gerekçe.
/// <c>Gerekce</c> null olabilir (örn. Gonder).
/// </summary>
public sealed record FaturaKuyrukKarari(FaturaKuyrukAdimi Adim, string? Gerekce)
{
    /// <summary>
    /// Gonder carries no reason text, so callers must accept a null Gerekce on this step.
    /// </summary>
    public static FaturaKuyrukKarari Gonder() => new(FaturaKuyrukAdimi.Gonder, null);

    /// <summary>
    /// Bekle always needs a reason, because a temporary wait is shown to a person until the next
    /// run retries it.
    /// </summary>
    public static FaturaKuyrukKarari Bekle(string gerekce) => new(FaturaKuyrukAdimi.Bekle, gerekce);
}
