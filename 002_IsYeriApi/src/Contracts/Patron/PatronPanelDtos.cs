/*
 * Declares sealed data shapes for panel summaries, metrics, chart series, account panels and
 * account movement lists. Panels nest metric, series, account, group, flow and balance-series
 * lists, and all of them start as empty arrays. The one nested object with no initializer,
 * DovizliTl, stays null until assigned. KurulumNotlari carries the System.Text.Json JsonIgnore
 * attribute, so it can be held in memory but is left out of the serialized output. String fields
 * with literal defaults ("tek", "normal") read as those values unless a producer changes them.
 */
namespace IsYeriApi.Contracts.Patron;

/// <summary>
/// Summary card that carries a Metrikler list plus one Seri list and a SeriAlanlari list describing
/// its fields.
/// </summary>
public sealed class PatronPanelOzetDto
{
    public string Anahtar { get; set; } = "";
    public string Yon { get; set; }
    public string Baslik { get; set; } = "";
    public string Tur { get; set; } = "";
    public string Durum { get; set; } = "";
    public string Aciklama { get; set; }
    public IReadOnlyList<PatronMetrikDto> Metrikler { get; set; } = Array.Empty<PatronMetrikDto>();
    /// <summary>
    /// SeriTuru starts as the literal "tek", so a summary that never sets it keeps that value.
    /// </summary>
    public string SeriTuru { get; set; } = "tek";
    public string SeriBasligi { get; set; }
    public IReadOnlyList<PatronSeriNoktasiDto> Seri { get; set; } = Array.Empty<PatronSeriNoktasiDto>();
    public IReadOnlyList<PatronSeriAlaniDto> SeriAlanlari { get; set; } = Array.Empty<PatronSeriAlaniDto>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

public sealed class PatronSeriAlaniDto
{
    public string Anahtar { get; set; } = "";
    public string Etiket { get; set; } = "";
    /// <summary>
    /// Seri is an int number on each field entry. How it maps to a point's value slots is not
    /// defined in this file.
    /// </summary>
    public int Seri { get; set; }
}

public sealed class PatronMetrikDto
{
    public string Anahtar { get; set; } = "";
    public string Etiket { get; set; } = "";
    public decimal Tutar { get; set; }
    /// <summary>
    /// Adet is nullable, so a metric can carry an amount without a count. AdetBirimi and Birim are
    /// separate nullable strings.
    /// </summary>
    public int? Adet { get; set; }
    public string AdetBirimi { get; set; }
    /// <summary>
    /// Vurgu starts as the literal "normal", so metrics with no emphasis set carry that value.
    /// </summary>
    public string Vurgu { get; set; } = "normal";
    public string Birim { get; set; }
    public IReadOnlyList<PatronFirmaDegeriDto> FirmaDegerleri { get; set; } = Array.Empty<PatronFirmaDegeriDto>();
}

public sealed class PatronSeriNoktasiDto
{
    public string Etiket { get; set; } = "";
    public decimal Deger { get; set; }
    /// <summary>
    /// Deger is required while IkinciDeger and UcuncuDeger are nullable, so one point type can
    /// carry one, two or three values.
    /// </summary>
    public decimal? IkinciDeger { get; set; }
    public decimal? UcuncuDeger { get; set; }
}

public sealed class PatronHesapPaneliDto
{
    public string Anahtar { get; set; } = "";
    public string Baslik { get; set; } = "";
    public string Yon { get; set; } = "";
    public string Firma { get; set; } = "";
    public bool Konsolide { get; set; }
    public string Kaynak { get; set; } = "";
    public decimal Toplam { get; set; }
    public int SonVerenFirmaSayisi { get; set; }
    public System.DateTime? MuhasebeSonFisTarihi { get; set; }
    public System.DateTime? SonKayitTarihi { get; set; }
    public IReadOnlyList<string> Onekler { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronHesapDto> Hesaplar { get; set; } = Array.Empty<PatronHesapDto>();
    public IReadOnlyList<PatronHesapDto> DovizliHesaplar { get; set; } = Array.Empty<PatronHesapDto>();
    /// <summary>
    /// DovizliTl has no initializer, so it stays null when no converted total is produced and
    /// readers must check it.
    /// </summary>
    public PatronDovizliTlDto DovizliTl { get; set; }
    public IReadOnlyList<PatronHesapGrubuDto> Gruplar { get; set; } = Array.Empty<PatronHesapGrubuDto>();
    public IReadOnlyList<PatronAkisAyiDto> Akis { get; set; } = Array.Empty<PatronAkisAyiDto>();
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
    /// <summary>
    /// JsonIgnore drops this property from System.Text.Json output and input, so these notes stay
    /// in server memory while Notlar above is serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<string> KurulumNotlari { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronBankaDto> Bankalar { get; set; } = Array.Empty<PatronBankaDto>();
    public IReadOnlyList<PatronBakiyeSerisiDto> BakiyeSeriler { get; set; } = Array.Empty<PatronBakiyeSerisiDto>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

public sealed class PatronHesapDto
{
    public string FirmaKod { get; set; } = "";
    public string Kod { get; set; } = "";
    public string Ad { get; set; }
    public decimal Bakiye { get; set; }
    public System.DateTime? SonHareketTarihi { get; set; }
    public string GrupKod { get; set; } = "";
    public string KartTuru { get; set; }
    /// <summary>
    /// DovizCinsi and TlKarsiligi are both nullable, so a card can have no currency code or no
    /// converted amount.
    /// </summary>
    public int? DovizCinsi { get; set; }
    public decimal? TlKarsiligi { get; set; }
}

public sealed class PatronDovizliTlDto
{
    public decimal Toplam { get; set; }
    public int KartSayisi { get; set; }
    /// <summary>
    /// CevrilemeyenKart is counted apart from KartSayisi. Nothing here ties it to the Toplam
    /// amount.
    /// </summary>
    public int CevrilemeyenKart { get; set; }
    public string KurTuru { get; set; } = "";
    /// <summary>
    /// KurTarihi is non-nullable here, so an unset date reads as DateTime.MinValue, unlike the
    /// nullable rate date on the chart response.
    /// </summary>
    public System.DateTime KurTarihi { get; set; }
}

public sealed class PatronHesapGrubuDto
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; }
    public decimal Bakiye { get; set; }
    public int HesapSayisi { get; set; }
}

public sealed class PatronAkisAyiDto
{
    public string Ay { get; set; } = "";
    /// <summary>
    /// Artis, Azalis and Net are all stored, so Net is not recomputed here from the other two.
    /// </summary>
    public decimal Artis { get; set; }
    public decimal Azalis { get; set; }
    public decimal Net { get; set; }
}

public sealed class PatronHesapHareketleriDto
{
    public string PanelAnahtar { get; set; } = "";
    public string Firma { get; set; } = "";
    public string HesapKod { get; set; } = "";
    public string HesapAd { get; set; }
    public string Yon { get; set; } = "";
    public string KartTuru { get; set; }
    public int? DovizCinsi { get; set; }
    public string Kaynak { get; set; } = "";
    public string Baslangic { get; set; } = "";
    public string Bitis { get; set; } = "";
    /// <summary>
    /// Devir and KapanisBakiyesi are stored beside the row list, and nothing here recomputes them
    /// from Satirlar.
    /// </summary>
    public decimal Devir { get; set; }
    public decimal KapanisBakiyesi { get; set; }
    public bool Kirpildi { get; set; }
    /// <summary>
    /// DonemBorc and DonemAlacak are nullable, so a response can omit period totals while still
    /// listing rows.
    /// </summary>
    public decimal? DonemBorc { get; set; }
    public decimal? DonemAlacak { get; set; }
    public IReadOnlyList<PatronHesapHareketiDto> Satirlar { get; set; } = Array.Empty<PatronHesapHareketiDto>();
}

public sealed class PatronHesapHareketiDto
{
    public System.DateTime Tarih { get; set; }
    public int YevmiyeNo { get; set; }
    public int FisTuru { get; set; }
    public string Aciklama { get; set; }
    public string BelgeNo { get; set; }
    public decimal Borc { get; set; }
    public decimal Alacak { get; set; }
    /// <summary>
    /// Each row carries its own Bakiye value. This type does not compute it from Borc and Alacak.
    /// </summary>
    public decimal Bakiye { get; set; }
    /// <summary>
    /// EvrakTipi is nullable, and EvrakEtiketi, KarsiTaraf and the Merkez fields start as null.
    /// </summary>
    public int? EvrakTipi { get; set; }
    public string EvrakEtiketi { get; set; }
    public string KarsiTaraf { get; set; }
    public string MerkezKod { get; set; }
    public string MerkezAd { get; set; }
}
