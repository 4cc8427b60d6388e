namespace IsYeriApi.Contracts.Patron;

/// <summary>
/// Ödeme sekmesi — dönem içindeki her işin (STOK…URT) ödeme durumu + senet toplamı.
/// "Hangi işleri ödeyebiliriz" sorusunun cevabı; bugün-tabanlı (PatronToplamaDto'nun
/// dönem-tabanlı ödemeleriyle karışmasın diye ayrı tip).
/// </summary>
public sealed class PatronOdemelerDto
{
    /// <summary>Bugünün (sunucu TR saati) tarih string'i — istemci neyin vadesi geçmiş / bugün vadeli hesaplasın (ödenmedi + senet gelmedi kalemleri).</summary>
    public string Bugun { get; set; } = "";
    /// <summary>LANVARIA_TAHSILAT tablosu varsa true (yoksa kurulum mesajı göster).</summary>
    public bool TabloKurulu { get; set; }
    /// <summary>
    /// Error text from the accounting system; it stays null unless set, so a null check tells the
    /// client whether to show an error.
    /// </summary>
    public string? MikroHatasi { get; set; }
    /// <summary>Dönemdeki işler — ödendi/ödenmedi durumu + bekleyen senet toplamı.</summary>
    public List<PatronOdemeKalemiDto> Kalemler { get; set; } = new();
    /// <summary>
    /// Starts as an empty list rather than null, so the client can iterate it even when no notes
    /// are added.
    /// </summary>
    public List<string> Notlar { get; set; } = new();
    /// <summary>Sekmenin en üstündeki "Önerilen Ödemeler" paneli için özet sayılar (ödenmedikler üzerinden hesaplanır).</summary>
    public PatronOdemeOnerileriDto Oneriler { get; set; } = new();
}
