namespace IsYeriApi.Application.Options;

/// Katalog bildirimi aracının ayarları.
public sealed class KatalogBildirimOptions
{
    public const string SectionName = "KatalogBildirim";

    /// <summary>
    /// By default the first check runs 2 minutes after start and then every 15 minutes.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// Kontrol aralığı (dakika).
    public int KontrolAraligiDakika { get; init; } = 15;

    /// Değişiklik görüldükten sonra bildirim öncesi beklenen süre (dakika).
    public int YerlesmeSuresiDakika { get; init; } = 10;

    /// Bildirimde en çok kaç değişen ürün adı yazılır.
    public int AdListesiSiniri { get; init; } = 3;

    /// Hedef uygulama.
    public string HedefUygulama { get; init; } = "teknoportal";

    /// Açılışta ilk denetim kaç dakika sonra yapılır.
    public int AcilisGecikmesiDakika { get; init; } = 2;
}
