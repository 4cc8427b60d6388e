/*
 * Feature switches bound from the "Moduller" section, one bool per module or sub-feature. Every
 * switch defaults to true, so an absent section or key leaves that module enabled and only an
 * explicit false turns it off.
 */
namespace IsYeriApi.Application.Options;
public sealed class ModulOptions
{
    public const string SectionName = "Moduller";
    public bool Cari { get; set; } = true;
    /// <summary>
    /// CariAcma and StokAcma are independent properties, and this class does not turn them off when
    /// Cari or Stok is false.
    /// </summary>
    public bool CariAcma { get; set; } = true;
    public bool Stok { get; set; } = true;
    public bool StokAcma { get; set; } = true;
    public bool Fatura { get; set; } = true;
    public bool Teklif { get; set; } = true;
    public bool Irsaliye { get; set; } = true;
    public bool Fiyatlama { get; set; } = true;
    public bool Pos { get; set; } = true;
    public bool Portal { get; set; } = true;
    public bool Katalog { get; set; } = true;
    public bool Kasa { get; set; } = true;
    public bool Mesajlasma { get; set; } = true;
    public bool Raporlar { get; set; } = true;
    public bool Siparis { get; set; } = true;
    public bool CekSenet { get; set; } = true;
    public bool Makbuz { get; set; } = true;
    public bool Plasiyer { get; set; } = true;
    public bool Patron { get; set; } = true;
    public bool Gelistirici { get; set; } = true;
}
