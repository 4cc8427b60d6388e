namespace IsYeriApi.Contracts.Pos;

/// <summary>
/// Bir POS tahsilatının (ODEME_ISLEMLERI satırı) detayı. Zamanlar UTC.
/// </summary>
public sealed record OdemeDetayDto
{
    public string OrderId { get; init; } = string.Empty;
    public string Kaynak { get; init; } = string.Empty;
    public int BankaPosAyarId { get; init; }
    public string? BankaAdi { get; init; }
    public string CariKod { get; init; } = string.Empty;
    public string CariUnvan { get; init; } = string.Empty;
    public string? PlasiyerKod { get; init; }
    public int KullaniciId { get; init; }
    public decimal Tutar { get; init; }
    /// <summary>
    /// Defaults to TRY, the ISO 4217 code for the Turkish lira, when no currency is set.
    /// </summary>
    public string ParaBirimi { get; init; } = "TRY";
    public int Taksit { get; init; }
    public string Durum { get; init; } = string.Empty;
    /// <summary>
    /// Card data is limited to BIN, last four digits, type, holder and issuing bank. No field holds
    /// the full card number.
    /// </summary>
    public string? KartSon4 { get; init; }
    public string? KartBin { get; init; }
    public string? KartTipi { get; init; }
    public string? KartSahibi { get; init; }
    /// <summary>BIN sorgusunun tanıdığı kart bankası.</summary>
    public string? KartBankasi { get; init; }
    public string? BankaAuthCode { get; init; }
    public string? BankaTransId { get; init; }
    public string? BankaHostRefNum { get; init; }
    public string? BankaProcReturnCode { get; init; }
    public string? BankaResponseMsg { get; init; }
    /// <summary>İade satırında orijinal tahsilatın order id'si.</summary>
    public string? IadeKaynakOrderId { get; init; }
    public bool MikroAktarildi { get; init; }
    public string? MikroMakbuzSeri { get; init; }
    public string? MikroMakbuzNo { get; init; }
    public DateTime IstekZamani { get; init; }
    /// <summary>
    /// Nullable, unlike IstekZamani, so a row can exist with a request time but no response time.
    /// </summary>
    public DateTime? CevapZamani { get; init; }
    /// <summary>Tahsilat bugün (TR) yapıldıysa iptal, değilse iade yolu açıktır.</summary>
    public bool AyniGunMu { get; init; }
}

/// <summary>
/// Tahsilat listesi satırı.
/// </summary>
public sealed record OdemeOzetDto
{
    public string OrderId { get; init; } = string.Empty;
    public string? BankaAdi { get; init; }
    public string CariKod { get; init; } = string.Empty;
    public string CariUnvan { get; init; } = string.Empty;
    public string? PlasiyerKod { get; init; }
    public decimal Tutar { get; init; }
    public int Taksit { get; init; }
    public string Durum { get; init; } = string.Empty;
    public string? KartSon4 { get; init; }
    public string? KartTipi { get; init; }
    /// <summary>
    /// Set on refund rows, linking each to the original payment by its order id.
    /// </summary>
    public string? IadeKaynakOrderId { get; init; }
    public bool MikroAktarildi { get; init; }
    public DateTime IstekZamani { get; init; }
}

public sealed class OdemeListeleResponseDto
{
    /// <summary>
    /// Example: ToplamSayi 45 with SayfaBoyut 20 spans 3 pages, and the last page holds 5 rows.
    /// </summary>
    public int ToplamSayi { get; init; }
    public int Sayfa { get; init; }
    public int SayfaBoyut { get; init; }
    public IReadOnlyList<OdemeOzetDto> Kayitlar { get; init; } = Array.Empty<OdemeOzetDto>();
}

/// <summary>
/// İstemcinin 3D sonrası durum sorgusu; Durum BEKLIYOR_3D / BASARILI / REDDEDILDI / TIMEOUT /
/// IPTAL / IADE olabilir.
/// </summary>
public sealed class OdemeDurumSorguDto
{
    public string OrderId { get; init; } = string.Empty;
    /// <summary>
    /// Nullable here, unlike OdemeSonucDto.Durum. Null matches none of the statuses listed above.
    /// </summary>
    public string? Durum { get; init; }
    public string Mesaj { get; init; } = string.Empty;
    public decimal Tutar { get; init; }
    public int Taksit { get; init; }
    public string? KartSon4 { get; init; }
    public string? KartTipi { get; init; }
    public string? BankaAuthCode { get; init; }
    public string? BankaTransId { get; init; }
    public string? BankaProcReturnCode { get; init; }
    public DateTime Zaman { get; init; }
}

/// <summary>
/// Çekim, iptal ya da iadenin sonucu. İadede yeni satırın order id'si YeniIadeOrderId'dedir.
/// </summary>
public sealed class OdemeSonucDto
{
    /// <summary>
    /// Properties are settable, unlike the init-only response types in this file, so values can
    /// change after construction.
    /// </summary>
    public string OrderId { get; set; } = string.Empty;
    public string? YeniIadeOrderId { get; set; }
    public string Durum { get; set; } = string.Empty;
    public decimal Tutar { get; set; }
    public int Taksit { get; set; }
    public string? KartSon4 { get; set; }
    public string? KartTipi { get; set; }
    public string? BankaAuthCode { get; set; }
    public string? BankaTransId { get; set; }
    public string? BankaHostRefNum { get; set; }
    public string? BankaProcReturnCode { get; set; }
    public string? Mesaj { get; set; }
    public DateTime Zaman { get; set; }
}

/// <summary>
/// Dönem özeti: duruma göre adet ve tutarlar, Mikro'ya aktarılmayı bekleyen başarılı tahsilatlar.
/// </summary>
public sealed class PosOzetDto
{
    public DateTime Baslangic { get; init; }
    public DateTime Bitis { get; init; }
    public int BasariliAdet { get; init; }
    public decimal BasariliTutar { get; init; }
    public int IadeAdet { get; init; }
    public decimal IadeTutar { get; init; }
    public int IptalAdet { get; init; }
    public decimal IptalTutar { get; init; }
    public int ReddedilenAdet { get; init; }
    /// <summary>
    /// This is a count only. The summary carries no amount for successful payments still awaiting
    /// Mikro.
    /// </summary>
    public int MikroBekleyenAdet { get; init; }
}

public sealed class OdemeIptalIstekDto
{
    public string OrderId { get; set; } = string.Empty;
}

public sealed class OdemeIadeIstekDto
{
    public string OrderId { get; set; } = string.Empty;
    /// <summary>
    /// Not nullable, so an omitted amount binds as 0.
    /// </summary>
    public decimal Tutar { get; set; }
}
