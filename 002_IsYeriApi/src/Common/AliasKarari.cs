namespace IsYeriApi.Common;

// Alias sepet/siparis yaz kararının producer↔consume contract'ı.
public sealed record AliasKarari(
    AliasKararKodu Kod,
    string Yaz,
    bool BayatDegisim,
    int AdaySayisi)
{
    /// <summary>
    /// Null or empty Yaz means there is no text to write.
    /// </summary>
    public bool YazmaVar => Yaz is not null && Yaz.Length > 0;
}
