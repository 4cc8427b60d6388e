using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    /// <summary>Güncel Mikro fiyat/miktar.</summary>
    private sealed partial record MikroSatir
    {
    }

    /// <summary>Eski fiyat izi için ilk (orijinal) BFiyat + iskontolar.</summary>
    private sealed record IlkFiyat(decimal BFiyat, decimal I1, decimal I2, decimal I3, decimal Miktar,
        decimal? T1 = null, decimal? T2 = null, decimal? T3 = null);

    /// <summary>Güncelleme aşamasında stage'e yazılan satır; orijinal fiyat bilgisi Orij* alanlarında saklanır.</summary>
    private sealed record StageSatir(decimal BFiyat, decimal I1, decimal I2, decimal I3,
        decimal? OrijBFiyat, decimal? OrijI1, decimal? OrijI2, decimal? OrijI3);

    /// <summary>Eski faturalar için kimlik köprüsü: sthGuid veya stok anahtarı + mevcut kayıt zamanı.</summary>
    private sealed class DegistirenIzi
    {
        public Dictionary<Guid, (string? Mk, DateTime? Zaman)> Guidli { get; } = new();
        public Dictionary<string, (string? Mk, DateTime? Zaman)> Stoklu { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bos checks only the two maps; KayitVar is tracked separately and does not affect it.
        /// </summary>
        public bool Bos => Guidli.Count == 0 && Stoklu.Count == 0;
        public bool KayitVar { get; set; }

        /// <summary>
        /// Lookup prefers the sthGuid entry and uses the stock key only when the guid is absent or
        /// not found, so a guid match wins even if the stock key maps elsewhere.
        /// </summary>
        public (string? Mk, DateTime? Zaman) Bul(Guid? sthGuid, string? stokKod)
        {
            if (sthGuid.HasValue && Guidli.TryGetValue(sthGuid.Value, out var g)) return g;
            // Stock keys are trimmed here and compared case-insensitively, so stored keys must
            // already be trimmed or padded codes will never match.
            if (!string.IsNullOrEmpty(stokKod) && Stoklu.TryGetValue(stokKod.Trim(), out var s)) return s;
            // When neither key matches, both the changer and time come back null rather than
            // throwing.
            return (null, null);
        }
    }

    /// <summary>Günlük fiyat düzenleme belgesi başlığı.</summary>
    private sealed record GunlukBaslik(string FaturaGuid, GunlukFiyatDegisimBelgeDto Dto, string SrmrkKodu, int? VadeOverrideGun, long? FiyatlamaId);
}
