namespace IsYeriApi.Common;

/// <summary>
/// Döviz cinsi sabitlerini tek kaynaktan verir: USD (1), EUR (2) ve GBP (3); ayrıca sterlin
/// sayılacak ek döviz cinsi ID'lerini GBP'ye eşler.
/// </summary>
public static class PatronDovizEslemesi
{
    /// <summary>
    /// These three ids are the only ones Kur recognises; any other currency id yields no rate.
    /// </summary>
    public const int Usd = 1;
    public const int Eur = 2;
    /// <summary>
    /// Ayarla and Kanonik leave 3 and below unchanged, so extra ids cannot remap USD or EUR.
    /// </summary>
    public const int Gbp = 3;

    /// <summary>Sterlin sayılan döviz cinsi ID'leri (yalnızca 3'ün üstündekiler).</summary>
    static volatile int[] gbpCinsleri = [];

    /// <summary>Sterlin sayılacak döviz cinsi ID'lerini ayarlar; 3 ve altındaki değerler ile tekrarlar
    /// atılır, null verilirse liste boşalır.</summary>
    public static void Ayarla(IEnumerable<int>? gbp) =>
        gbpCinsleri = gbp?.Where(c => c > Gbp).Distinct().ToArray() ?? [];

    /// <summary>Bir döviz cinsini USD/EUR/GBP gösterge değerine indirger. Diğer ID'ler
    /// dokunulmadan döner; GBP listesi boşsa hiçbir ID GBP'ye dönüşmez.</summary>
    public static int Kanonik(int dovizCinsi) => Kanonik(dovizCinsi, gbpCinsleri);

    /// <summary>Liste parametreli aşırı yük: eşleme paylaşılan statiğe dokunmadan verilen
    /// listeyle denetlenebilir.</summary>
    internal static int Kanonik(int dovizCinsi, IReadOnlyCollection<int> gbp) =>
        gbp.Contains(dovizCinsi) && dovizCinsi > Gbp ? Gbp : dovizCinsi;

    /// <summary>
    /// A null currency id stays null instead of being mapped.
    /// </summary>
    public static int? Kanonik(int? dovizCinsi) => dovizCinsi is { } c ? Kanonik(c) : null;
}
