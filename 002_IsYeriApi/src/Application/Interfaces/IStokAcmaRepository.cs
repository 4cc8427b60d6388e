using IsYeriApi.Contracts.Stok;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Yeni stok kartı açma altyapısı.
/// </summary>
public interface IStokAcmaRepository
{
    /// <summary>Verilen kodların Stok Muhasebe Grubu'nu getirir.</summary>
    Task<IReadOnlyDictionary<string, StokMuhasebeGrubu>> MuhasebeGruplariAsync(
        IReadOnlyCollection<string> kodlar, CancellationToken ct = default);

    /// <summary>
    /// Katalog profilini getirir.
    /// </summary>
    Task<StokKatalogProfili> KatalogProfiliAsync(CancellationToken ct = default);

    /// <summary>Gönderilen koda zaten bir stok kartı var mı? Varsa adı; yoksa null.</summary>
    Task<string?> MevcutStokAdiAsync(string kod, CancellationToken ct = default);

    /// <summary>
    /// Bu stok kartı talebi (UUID) daha önce açıldıysa stok kodunu döndürür —
    /// aynı talebin bir daha kart açmaması için.
    /// </summary>
    Task<string?> IstekKimligiIleStokKoduAsync(Guid istekKimligi, CancellationToken ct = default);

    /// <summary>
    /// Yeni bir stok kartı açar. Geriye açılan stoğun kodu döner.
    /// </summary>
    Task<string> StokAcAsync(StokAcmaGirdisi girdi, CancellationToken ct = default);
}
