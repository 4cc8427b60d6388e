/*
 * Declares mutable data classes with no logic, grouped by report. Top-level objects such as
 * PatronInsaatDto, PatronStokDto or PatronBankaHareketleriDto hold scalar totals plus lists of row
 * objects declared beside them, and many also carry Notlar strings and FirmaHatalari entries.
 * Every class has only public get/set auto-properties, so whatever builds them fills the values,
 * and nothing here computes or checks totals. List properties start as System.Array.Empty
 * instances, non-nullable strings start as "", and nullable members start as null; keep that split
 * in mind when changing these shapes.
 */
using System.Collections.Generic;

namespace IsYeriApi.Contracts.Patron
{
    /// <summary>
    /// Toplam uses the same PatronInsaatSatiriDto type as each entry in Satirlar, so a total row
    /// and a detail row expose identical fields.
    /// </summary>
    public sealed class PatronInsaatDto
    {
        public bool Konsolide { get; set; }
        public bool Tumu { get; set; }
        public string Firma { get; set; } = "";
        /// <summary>
        /// Baslangic and Bitis are plain strings, unlike the DateTime Tarih on row classes, so
        /// their format is whatever the producer writes.
        /// </summary>
        public string Baslangic { get; set; } = "";
        public string Bitis { get; set; } = "";
        public string NetFormulu { get; set; } = "";
        /// <summary>
        /// Collections default to the shared empty array, so code reading a freshly constructed
        /// instance can enumerate it without a null check. Adding items means assigning a new list,
        /// because IReadOnlyList has no Add.
        /// </summary>
        public IReadOnlyList<PatronInsaatSatiriDto> Satirlar { get; set; } = System.Array.Empty<PatronInsaatSatiriDto>();
        /// <summary>
        /// Toplam and the two PatronTutarAdetDto members are created with new() per instance, so
        /// each object gets its own nested objects rather than a null reference.
        /// </summary>
        public PatronInsaatSatiriDto Toplam { get; set; } = new();
        public PatronTutarAdetDto Siniflanmayan { get; set; } = new();
        public PatronTutarAdetDto RolsuzDalreza { get; set; } = new();
        public IReadOnlyList<PatronKirilimDolulukDto> Doluluk { get; set; } = System.Array.Empty<PatronKirilimDolulukDto>();
        public IReadOnlyList<string> Notlar { get; set; } = System.Array.Empty<string>();
        public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = System.Array.Empty<PatronFirmaHatasiDto>();
    }

    /// <summary>
    /// Net is stored as given, and no member here derives it from Maliyet, Finans, Satis or
    /// Tahsilat. Any agreement with NetFormulu on the parent rests with the code that fills it.
    /// </summary>
    public sealed class PatronInsaatSatiriDto
    {
        public string MerkezKod { get; set; } = "";
        /// <summary>
        /// MerkezAd is nullable while MerkezKod defaults to "", so a row can carry a code without a
        /// name.
        /// </summary>
        public string? MerkezAd { get; set; }
        public decimal Maliyet { get; set; }
        public decimal Finans { get; set; }
        public decimal Satis { get; set; }
        public decimal Tahsilat { get; set; }
        public decimal Net { get; set; }
        public int Adet { get; set; }
    }

    /// <summary>
    /// Merkez and MerkezAd are nullable here, so an instance can exist with neither set. Toplam is
    /// a single decimal rather than a row object, and nothing keeps it equal to the sum of the
    /// Satirlar Tutar values.
    /// </summary>
    public sealed class PatronInsaatKirilimiDto
    {
        public bool Konsolide { get; set; }
        public bool Tumu { get; set; }
        public string? Merkez { get; set; }
        public string? MerkezAd { get; set; }
        public string Firma { get; set; } = "";
        public string Baslangic { get; set; } = "";
        public string Bitis { get; set; } = "";
        public string Olcut { get; set; } = "";
        public string Gruplama { get; set; } = "";
        public IReadOnlyList<PatronInsaatKirilimSatiriDto> Satirlar { get; set; } = System.Array.Empty<PatronInsaatKirilimSatiriDto>();
        public decimal Toplam { get; set; }
        public int Adet { get; set; }
        public IReadOnlyList<string> Notlar { get; set; } = System.Array.Empty<string>();
        public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = System.Array.Empty<PatronFirmaHatasiDto>();
    }

    /// <summary>
    /// Miktar and Birim are nullable, so a row with Tutar 1500 and no quantity keeps Miktar null,
    /// which differs from a Miktar of 0. Kirilimsiz is a separate flag carried per row.
    /// </summary>
    public sealed class PatronInsaatKirilimSatiriDto
    {
        public string Kod { get; set; } = "";
        public string Ad { get; set; } = "";
        public decimal Tutar { get; set; }
        public int Adet { get; set; }
        public decimal? Miktar { get; set; }
        public string? Birim { get; set; }
        public bool Kirilimsiz { get; set; }
    }

    /// <summary>
    /// Toplam and Adet are independent of Satirlar.Count, and nothing here keeps them equal.
    /// Kirpildi is a separate flag stored beside them.
    /// </summary>
    public sealed class PatronInsaatHareketleriDto
    {
        public bool Konsolide { get; set; }
        public bool Tumu { get; set; }
        public string Firma { get; set; } = "";
        public string Baslangic { get; set; } = "";
        public string Bitis { get; set; } = "";
        public string Olcut { get; set; } = "";
        /// <summary>
        /// Merkez and Kod are nullable, so either can be absent, while the non-nullable Olcut
        /// defaults to "".
        /// </summary>
        public string? Merkez { get; set; }
        public string? Kod { get; set; }
        public decimal Toplam { get; set; }
        public int Adet { get; set; }
        public bool Kirpildi { get; set; }
        public IReadOnlyList<PatronInsaatHareketiDto> Satirlar { get; set; } = System.Array.Empty<PatronInsaatHareketiDto>();
        public IReadOnlyList<string> Notlar { get; set; } = System.Array.Empty<string>();
        public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = System.Array.Empty<PatronFirmaHatasiDto>();
    }

    /// <summary>
    /// Only FirmaKod, Tarih and Tutar are non-nullable, so every descriptive field and Miktar can
    /// be null. Tarih is DateTime.MinValue until it is set.
    /// </summary>
    public sealed class PatronInsaatHareketiDto
    {
        public string FirmaKod { get; set; } = "";
        public System.DateTime Tarih { get; set; }
        public string? MerkezKod { get; set; }
        public string? MerkezAd { get; set; }
        public string? ProjeKod { get; set; }
        public string? ProjeAd { get; set; }
        public string? CariKod { get; set; }
        public string? CariAd { get; set; }
        public string? KartAd { get; set; }
        public string? GrupAd { get; set; }
        public string? Aciklama { get; set; }
        public string? BelgeNo { get; set; }
        public decimal? Miktar { get; set; }
        public string? Birim { get; set; }
        public decimal Tutar { get; set; }
    }

    /// <summary>
    /// Ay is a string, not a date. Planlanan and Tahmini are two decimal totals here, while
    /// PatronKrediAyTaksitiDto uses a bool Tahmini per row: same name, different types.
    /// </summary>
    public sealed class PatronKrediAyiDto
    {
        public bool Konsolide { get; set; }
        public string Firma { get; set; } = "";
        public string Ay { get; set; } = "";
        public string? Merkez { get; set; }
        public decimal Planlanan { get; set; }
        public decimal Tahmini { get; set; }
        public int Adet { get; set; }
        /// <summary>
        /// DovizliToplamlar, MerkezToplamlari and Satirlar are independent lists, and nothing here
        /// makes their Tutar sums agree with Planlanan or Tahmini.
        /// </summary>
        public IReadOnlyList<PatronKrediAyDovizDto> DovizliToplamlar { get; set; } = System.Array.Empty<PatronKrediAyDovizDto>();
        public IReadOnlyList<PatronKrediAyMerkezDto> MerkezToplamlari { get; set; } = System.Array.Empty<PatronKrediAyMerkezDto>();
        public IReadOnlyList<PatronKrediAyTaksitiDto> Satirlar { get; set; } = System.Array.Empty<PatronKrediAyTaksitiDto>();
        public IReadOnlyList<string> Notlar { get; set; } = System.Array.Empty<string>();
        public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = System.Array.Empty<PatronFirmaHatasiDto>();
    }

    /// <summary>
    /// DovizCinsi is a non-nullable int that defaults to 0, whereas
    /// PatronKrediAyTaksitiDto.DovizCinsi is int?. A null on a row has no null counterpart in this
    /// summary.
    /// </summary>
    public sealed class PatronKrediAyDovizDto
    {
        public int DovizCinsi { get; set; }
        public decimal Tutar { get; set; }
        public int Adet { get; set; }
    }

    public sealed class PatronKrediAyMerkezDto
    {
        public string MerkezKod { get; set; } = "";
        public string? MerkezAd { get; set; }
        public decimal Tutar { get; set; }
        public int Adet { get; set; }
    }

    /// <summary>
    /// Anapara and Faiz are nullable and kept apart from Tutar, and no member checks that they add
    /// up. For example, Anapara 1000 and Faiz 250 sit next to whatever Tutar the producer wrote,
    /// 1250 or otherwise. Vade is DateTime.MinValue until it is set.
    /// </summary>
    public sealed class PatronKrediAyTaksitiDto
    {
        public string FirmaKod { get; set; } = "";
        public System.DateTime Vade { get; set; }
        public string? BankaAd { get; set; }
        public string SozlesmeKod { get; set; } = "";
        public int TaksitNo { get; set; }
        public string? MerkezKod { get; set; }
        public string? MerkezAd { get; set; }
        public int? DovizCinsi { get; set; }
        public decimal Tutar { get; set; }
        public decimal? Anapara { get; set; }
        public decimal? Faiz { get; set; }
        public string? Aciklama { get; set; }
        public bool Tahmini { get; set; }
    }

    /// <summary>
    /// Tutar, Gider and Iade are three stored decimals, and no member derives one from the others,
    /// so only the producer sets how they relate. Miktar and Birim are nullable totals.
    /// </summary>
    public sealed class PatronMasrafHareketleriDto
    {
        public bool Konsolide { get; set; }
        public string Firma { get; set; } = "";
        public string Baslangic { get; set; } = "";
        public string Bitis { get; set; } = "";
        public string Kirilim { get; set; } = "";
        public string? Kod { get; set; }
        public string? Merkez { get; set; }
        public string? Grup { get; set; }
        public decimal Tutar { get; set; }
        public decimal Gider { get; set; }
        public decimal Iade { get; set; }
        public decimal? Miktar { get; set; }
        public string? Birim { get; set; }
        public int Adet { get; set; }
        public bool Kirpildi { get; set; }
        public IReadOnlyList<PatronMasrafMerkezToplamiDto> MerkezToplamlari { get; set; } = System.Array.Empty<PatronMasrafMerkezToplamiDto>();
        public IReadOnlyList<PatronMasrafHareketiDto> Satirlar { get; set; } = System.Array.Empty<PatronMasrafHareketiDto>();
        public IReadOnlyList<string> Notlar { get; set; } = System.Array.Empty<string>();
        public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = System.Array.Empty<PatronFirmaHatasiDto>();
    }

    /// <summary>
    /// Miktar and Birim are nullable for each merkez total, independent of the non-nullable Tutar
    /// and Adet.
    /// </summary>
    public sealed class PatronMasrafMerkezToplamiDto
    {
        public string MerkezKod { get; set; } = "";
        public string? MerkezAd { get; set; }
        public decimal Tutar { get; set; }
        public int Adet { get; set; }
        public decimal? Miktar { get; set; }
        public string? Birim { get; set; }
    }

    /// <summary>
    /// Iade here is a bool per row, while the parent's Iade is a decimal total. Tutar is a plain
    /// decimal, and this class does not fix a sign for rows with Iade set.
    /// </summary>
    public sealed class PatronMasrafHareketiDto
    {
        public string FirmaKod { get; set; } = "";
        public System.DateTime Tarih { get; set; }
        public string? KartKod { get; set; }
        public string? KartAd { get; set; }
        public string? GrupKod { get; set; }
        public string? GrupAd { get; set; }
        public string? MerkezKod { get; set; }
        public string? MerkezAd { get; set; }
        public string? ProjeKod { get; set; }
        public string? Aciklama { get; set; }
        public string? BelgeNo { get; set; }
        public decimal? Miktar { get; set; }
        public string? Birim { get; set; }
        public decimal Tutar { get; set; }
        public bool Iade { get; set; }
    }

    /// <summary>
    /// HesapSayisi is a stored int that nothing here keeps equal to Kartlar.Count or to the number
    /// of FirmaDegerleri entries.
    /// </summary>
    public sealed class PatronBankaDto
    {
        public string Anahtar { get; set; } = "";
        public string Ad { get; set; } = "";
        public decimal Toplam { get; set; }
        public int HesapSayisi { get; set; }
        public IReadOnlyList<PatronFirmaDegeriDto> FirmaDegerleri { get; set; } = System.Array.Empty<PatronFirmaDegeriDto>();
        public IReadOnlyList<PatronBankaKartiDto> Kartlar { get; set; } = System.Array.Empty<PatronBankaKartiDto>();
    }

    /// <summary>
    /// Ad is nullable while FirmaKod and Kod default to "", so a card can be identified by its
    /// codes alone.
    /// </summary>
    public sealed class PatronBankaKartiDto
    {
        public string FirmaKod { get; set; } = "";
        public string Kod { get; set; } = "";
        public string? Ad { get; set; }
        public decimal Bakiye { get; set; }
    }

    /// <summary>
    /// Each point in Noktalar carries Ay as a string. The list order is the only ordering, and
    /// nothing here sorts the points.
    /// </summary>
    public sealed class PatronBakiyeSerisiDto
    {
        public string Anahtar { get; set; } = "";
        public IReadOnlyList<PatronBakiyeNoktasiDto> Noktalar { get; set; } = System.Array.Empty<PatronBakiyeNoktasiDto>();
    }

    public sealed class PatronBakiyeNoktasiDto
    {
        public string Ay { get; set; } = "";
        public decimal Bakiye { get; set; }
    }

    /// <summary>
    /// Devir, Giren, Cikan and KapanisBakiyesi are four stored decimals, and nothing computes
    /// KapanisBakiyesi. Devir 100, Giren 50 and Cikan 30 only give 120 if the producer writes 120.
    /// </summary>
    public sealed class PatronBankaHareketleriDto
    {
        /// <summary>
        /// PanelAnahtar and BankaAnahtar are two separate non-nullable keys, both defaulting to "".
        /// </summary>
        public string PanelAnahtar { get; set; } = "";
        public string BankaAnahtar { get; set; } = "";
        public string BankaAd { get; set; } = "";
        public string Firma { get; set; } = "";
        public string Baslangic { get; set; } = "";
        public string Bitis { get; set; } = "";
        public bool Konsolide { get; set; }
        public decimal Devir { get; set; }
        public decimal KapanisBakiyesi { get; set; }
        public decimal Giren { get; set; }
        public decimal Cikan { get; set; }
        public bool Kirpildi { get; set; }
        public IReadOnlyList<PatronMerkezToplamiDto> MerkezToplamlari { get; set; } = System.Array.Empty<PatronMerkezToplamiDto>();
        public IReadOnlyList<PatronBankaHareketiDto> Satirlar { get; set; } = System.Array.Empty<PatronBankaHareketiDto>();
        public IReadOnlyList<string> Notlar { get; set; } = System.Array.Empty<string>();
    }

    /// <summary>
    /// Net is stored alongside Giren and Cikan rather than derived from them.
    /// </summary>
    public sealed class PatronMerkezToplamiDto
    {
        public string MerkezKod { get; set; } = "";
        public string? MerkezAd { get; set; }
        public decimal Giren { get; set; }
        public decimal Cikan { get; set; }
        public decimal Net { get; set; }
        public int Adet { get; set; }
    }

    /// <summary>
    /// Giren and Cikan are separate non-nullable decimals, both defaulting to 0. KartKod is
    /// non-nullable while KartAd is nullable.
    /// </summary>
    public sealed class PatronBankaHareketiDto
    {
        public string FirmaKod { get; set; } = "";
        public string KartKod { get; set; } = "";
        public string? KartAd { get; set; }
        public System.DateTime Tarih { get; set; }
        public string? Aciklama { get; set; }
        public string? BelgeNo { get; set; }
        public string? EvrakEtiketi { get; set; }
        public string? KarsiTaraf { get; set; }
        public string? MerkezKod { get; set; }
        public string? MerkezAd { get; set; }
        public decimal Giren { get; set; }
        public decimal Cikan { get; set; }
    }

    /// <summary>
    /// Maliyet and Kar are nullable totals while Tutar is not, and KarKapsamOrani is a double
    /// rather than a decimal, so mixing it with the money fields needs a conversion.
    /// </summary>
    public sealed class PatronStokHareketleriDto
    {
        public bool Konsolide { get; set; }
        public string Firma { get; set; } = "";
        public string Baslangic { get; set; } = "";
        public string Bitis { get; set; } = "";
        public string Yon { get; set; } = "";
        public string Kirilim { get; set; } = "";
        public string? Kod { get; set; }
        public string? Grup { get; set; }
        public decimal? Miktar { get; set; }
        public string? Birim { get; set; }
        public decimal Tutar { get; set; }
        public decimal? Maliyet { get; set; }
        public decimal? Kar { get; set; }
        public double KarKapsamOrani { get; set; }
        public int Adet { get; set; }
        public bool Kirpildi { get; set; }
        public IReadOnlyList<PatronStokHareketiDto> Satirlar { get; set; } = System.Array.Empty<PatronStokHareketiDto>();
        public IReadOnlyList<string> Notlar { get; set; } = System.Array.Empty<string>();
        public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = System.Array.Empty<PatronFirmaHatasiDto>();
    }

    /// <summary>
    /// Miktar and Tutar are non-nullable here, unlike Maliyet and Kar, so a row can report an
    /// amount without cost or profit.
    /// </summary>
    public sealed class PatronStokHareketiDto
    {
        public string FirmaKod { get; set; } = "";
        public string StokKod { get; set; } = "";
        public System.DateTime Tarih { get; set; }
        public string? EvrakNo { get; set; }
        public string? EvrakTuru { get; set; }
        public string? CariKod { get; set; }
        public string? CariAd { get; set; }
        public string? StokAd { get; set; }
        public string? Birim { get; set; }
        public decimal Miktar { get; set; }
        public decimal Tutar { get; set; }
        public decimal? Maliyet { get; set; }
        public decimal? Kar { get; set; }
    }

    /// <summary>
    /// Holds many independent figures, such as ToplamMiktar, Birimler, ToplamCiro and the nullable
    /// SatisMaliyeti, Kar, ToplamDeger and MaliyetKuru. No member ties them together.
    /// </summary>
    public sealed class PatronStokDto
    {
        public string Firma { get; set; } = "";
        public string Baslangic { get; set; } = "";
        public string Bitis { get; set; } = "";
        public bool Konsolide { get; set; }
        public string Kirilim { get; set; } = "";
        /// <summary>
        /// Gruplar and Kalemler each have their own flag, so one list can be marked while the other
        /// is not.
        /// </summary>
        public bool GruplarKirpildi { get; set; }
        public bool KalemlerKirpildi { get; set; }
        /// <summary>
        /// GrupIciElenen is the only nullable nested object in this class and stays null until it
        /// is assigned.
        /// </summary>
        public PatronGrupIciDto? GrupIciElenen { get; set; }
        public decimal ToplamMiktar { get; set; }
        /// <summary>
        /// CokBirimli is a stored flag, not computed from Birimler.Count, so it and Birimler can
        /// disagree if the producer sets them apart.
        /// </summary>
        public bool CokBirimli { get; set; }
        public IReadOnlyList<PatronStokBirimDto> Birimler { get; set; } = System.Array.Empty<PatronStokBirimDto>();
        /// <summary>
        /// The two Durumu values and their Aciklama texts are free-form strings that default to "",
        /// not enums, so the producer alone decides which values appear.
        /// </summary>
        public string DegerDurumu { get; set; } = "";
        public string DegerAciklamasi { get; set; } = "";
        public string KarDurumu { get; set; } = "";
        public string KarAciklamasi { get; set; } = "";
        public decimal ToplamCiro { get; set; }
        public decimal ToplamSatisMiktari { get; set; }
        public double KarKapsamOrani { get; set; }
        public decimal MaliyetliCiro { get; set; }
        public decimal? SatisMaliyeti { get; set; }
        public decimal? Kar { get; set; }
        public decimal? ToplamDeger { get; set; }
        /// <summary>
        /// MaliyetKuru and MaliyetKuruTarihi are both nullable and set independently, so one can be
        /// present without the other.
        /// </summary>
        public decimal? MaliyetKuru { get; set; }
        public System.DateTime? MaliyetKuruTarihi { get; set; }
        /// <summary>
        /// MaliyetKapsamOrani is a double stored next to the MaliyetliKalem and MaliyetsizKalem
        /// counts, and nothing here computes it from them.
        /// </summary>
        public int MaliyetliKalem { get; set; }
        public int MaliyetsizKalem { get; set; }
        public double MaliyetKapsamOrani { get; set; }
        public IReadOnlyList<PatronSeriNoktasiDto> AylikSeri { get; set; } = System.Array.Empty<PatronSeriNoktasiDto>();
        public IReadOnlyList<PatronStokGrubuDto> Gruplar { get; set; } = System.Array.Empty<PatronStokGrubuDto>();
        public IReadOnlyList<PatronStokKalemiDto> Kalemler { get; set; } = System.Array.Empty<PatronStokKalemiDto>();
        public IReadOnlyList<PatronKirilimDolulukDto> Doluluk { get; set; } = System.Array.Empty<PatronKirilimDolulukDto>();
        public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = System.Array.Empty<PatronFirmaHatasiDto>();
    }

    /// <summary>
    /// Each entry pairs a non-nullable Birim string with a Miktar and a KalemSayisi.
    /// </summary>
    public sealed class PatronStokBirimDto
    {
        public string Birim { get; set; } = "";
        public decimal Miktar { get; set; }
        public int KalemSayisi { get; set; }
    }

    /// <summary>
    /// Deger, SatisMaliyeti and Kar are nullable while Miktar, Ciro and SatisMiktari are not, so a
    /// group can show quantity and sales without a value or profit. FirmaKod defaults to "".
    /// </summary>
    public sealed class PatronStokGrubuDto
    {
        public string Kod { get; set; } = "";
        public string Ad { get; set; } = "";
        public decimal Miktar { get; set; }
        public decimal? Deger { get; set; }
        public decimal Ciro { get; set; }
        public decimal SatisMiktari { get; set; }
        public decimal? SatisMaliyeti { get; set; }
        public decimal? Kar { get; set; }
        public int KalemSayisi { get; set; }
        public bool Kirilimsiz { get; set; }
        public string FirmaKod { get; set; } = "";
    }

    /// <summary>
    /// Every string member is non-nullable and defaults to "", so a missing GrupAd or Birim appears
    /// as "" rather than null. BirimMaliyet, Deger, SatisMaliyeti and Kar are nullable.
    /// </summary>
    public sealed class PatronStokKalemiDto
    {
        public string Kod { get; set; } = "";
        public string Ad { get; set; } = "";
        public string FirmaKod { get; set; } = "";
        public string GrupKod { get; set; } = "";
        public string GrupAd { get; set; } = "";
        public string Birim { get; set; } = "";
        public decimal Miktar { get; set; }
        public decimal? BirimMaliyet { get; set; }
        public decimal? Deger { get; set; }
        public decimal Ciro { get; set; }
        public decimal SatisMiktari { get; set; }
        public decimal? SatisMaliyeti { get; set; }
        public decimal? Kar { get; set; }
    }
}
