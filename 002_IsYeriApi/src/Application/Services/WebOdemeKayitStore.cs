using System.Text.Json;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Web sitesi kart ödemelerinin defteri (data/web-odemeler.json). Her giriş kilitli; her
/// değişiklik dosyaya hemen yazılır.
/// </summary>
public sealed class WebOdemeKayitStore
{
    public const string DosyaAdi = "web-odemeler.json";

    private static readonly JsonSerializerOptions JsonAyar = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _yol;
    private readonly object _kilit = new();
    private List<WebOdemeKayit>? _kayitlar;

    public WebOdemeKayitStore(IHostEnvironment env)
        : this(Path.Combine(env.ContentRootPath, "data", DosyaAdi))
    {
    }

    internal WebOdemeKayitStore(string yol)
    {
        _yol = yol;
    }

    /// <summary>Tüm kayıtlar, en yenisi önde; kopya döner.</summary>
    public IReadOnlyList<WebOdemeKayit> Hepsi()
    {
        lock (_kilit)
        {
            // ToList gives a new list, so the cached list cannot be changed through the return
            // value.
            return Yukle().OrderByDescending(k => k.BaslatUtc).ToList();
        }
    }

    public WebOdemeKayit? Bul(string orderId)
    {
        lock (_kilit)
        {
            return Yukle().FirstOrDefault(k => k.OrderId == orderId);
        }
    }

    public void Ekle(WebOdemeKayit kayit)
    {
        lock (_kilit)
        {
            Yukle().Add(kayit);
            Yaz();
        }
    }

    /// <summary>
    /// Kaydı değiştirir; defterde olmayan bir order için (ör. defter kaybı) yeni kayıt açılır.
    /// </summary>
    public void Guncelle(string orderId, Action<WebOdemeKayit> degistir)
    {
        lock (_kilit)
        {
            var liste = Yukle();
            var kayit = liste.FirstOrDefault(k => k.OrderId == orderId);
            if (kayit is null)
            {
                // A record created here gets the current UTC time as its start time.
                kayit = new WebOdemeKayit { OrderId = orderId, BaslatUtc = DateTime.UtcNow };
                liste.Add(kayit);
            }
            // Runs inside the lock. If degistir throws, the change, or a newly added record, stays
            // in memory but is not written.
            degistir(kayit);
            Yaz();
        }
    }

    private List<WebOdemeKayit> Yukle()
    {
        // The file is read once and then cached. Changes made to the file outside this instance
        // are not seen afterwards.
        if (_kayitlar is not null) return _kayitlar;
        _kayitlar = File.Exists(_yol)
            ? JsonSerializer.Deserialize<List<WebOdemeKayit>>(File.ReadAllText(_yol), JsonAyar) ?? new()
            : new();
        return _kayitlar;
    }

    private void Yaz()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_yol)!);
        // Write to a temp file, then move it over the target, so a failed write leaves the old
        // file whole.
        var gecici = _yol + ".tmp";
        File.WriteAllText(gecici, JsonSerializer.Serialize(_kayitlar, JsonAyar));
        File.Move(gecici, _yol, overwrite: true);
    }
}

/// <summary>
/// Web ödemesinin defter satırı. Durum: BASLATILDI, BASARILI, BASARISIZ, IPTAL, IADE.
/// </summary>
public sealed class WebOdemeKayit
{
    public string OrderId { get; set; } = string.Empty;
    public decimal Tutar { get; set; }
    public string? Ad { get; set; }
    public string? Email { get; set; }
    public string? Aciklama { get; set; }
    public string? Ip { get; set; }
    public string Durum { get; set; } = string.Empty;
    public DateTime BaslatUtc { get; set; }
    public DateTime? TamamUtc { get; set; }
    public string? ResponseCode { get; set; }
    public string? ResponseMesaj { get; set; }
    public string? KartMaske { get; set; }
    public string? OnayKodu { get; set; }
}
