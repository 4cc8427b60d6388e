using System.Collections.Generic;

namespace IsYeriApi.Contracts.Gelistirici
{
    /// <summary>
    /// Geliştirici paneli FB Yetki Kontrolü — her firma DB'sinde çalışma hesabının eksik
    /// yetkileri + önerilen grant komutu.
    /// </summary>
    public sealed class YetkiDurumuDto
    {
        /// <summary>
        /// Defaults to an empty array, so an unset list is empty rather than null.
        /// </summary>
        public IReadOnlyList<YetkiFirmaDto> Firmalar { get; init; } = System.Array.Empty<YetkiFirmaDto>();
        /// <summary>
        /// Empty string when no value is set, never null by default.
        /// </summary>
        public string GrantHedefi { get; init; } = "";
        public bool Onarilabilir { get; init; }
        public int EksikSayisi { get; init; }
    }

    /// <summary>
    /// Bir firma veritabanı için yetki durumu: çalışma hesabının remote tablo ve
    /// prosedürler üzerindeki yetkilerinin eksikleri.
    /// </summary>
    public sealed record YetkiFirmaDto(
        string Firma,
        string Durum,
        int Yoklanan,
        IReadOnlyList<YetkiEksikDto> Eksikler,
        int BelirsizSayisi,
        string? Hata);
}
