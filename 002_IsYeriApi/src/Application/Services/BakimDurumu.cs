/*
 * Holds shared progress for a maintenance run. TurBasladi resets the counters and times,
 * BetigeBasladi records the running script, and then either TurBitti or TurDustu closes the run
 * with an end time. The counts are written only by TurBitti.
 */
namespace IsYeriApi.Application.Services;

/// <summary>
/// Bakım turunun ortak durumu: arka plan yazar, istek yalnız okur.
/// </summary>
public sealed class BakimDurumu
{
    /// <summary>
    /// These are backing fields, exposed read-only through Uygulanan and Atlanan.
    /// </summary>
    private int _uygulanan;
    private int _atlanan;

    public enum Asama { Kosmadi, Calisiyor, Bitti, Hata }

    public Asama Durum { get; private set; } = Asama.Kosmadi;
    public DateTime? BaslangicUtc { get; private set; }
    public DateTime? BitisUtc { get; private set; }

    public int Uygulanan => _uygulanan;
    public int Atlanan => _atlanan;

    public string? HataOzeti { get; private set; }

    public string? SuAndakiBetik { get; private set; }

    // Her yeni bakım turu sayaçları sıfırlar.
    public void TurBasladi()
    {
        Durum = Asama.Calisiyor;
        BaslangicUtc = DateTime.UtcNow;
        BitisUtc = null;
        HataOzeti = null;
        SuAndakiBetik = null;
        _uygulanan = 0;
        _atlanan = 0;
    }

    public void BetigeBasladi(string betik)
    {
        SuAndakiBetik = betik;
    }

    public void TurBitti(int uygulanan, int atlanan)
    {
        _uygulanan = uygulanan;
        _atlanan = atlanan;
        SuAndakiBetik = null;
        BitisUtc = DateTime.UtcNow;
        Durum = Asama.Bitti;
    }

    /// <summary>
    /// SuAndakiBetik is kept, so readers see which script was running at the failure. The counts
    /// stay as TurBasladi left them.
    /// </summary>
    public void TurDustu(string ozet)
    {
        HataOzeti = ozet;
        BitisUtc = DateTime.UtcNow;
        Durum = Asama.Hata;
    }
}
