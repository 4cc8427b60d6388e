namespace IsYeriApi.Contracts.Gelistirici;

/// <summary>
/// İade fiyatlama süpürücüsünün nabzı: bugün ve bu ay işlenen belge/satırlar, elde kalanlar.
/// </summary>
/// <param name="KilitliSatir">Kilitli olduğu için fiyatlanamayan satır sayısı.</param>
/// <param name="SonIslemUtc">Süpürücünün son işlem zamanı (UTC); hiç yoksa null.</param>
public sealed record NabizIadeFiyatlamaDto(
    int BugunBelge,
    int BugunFiyatlanan,
    int BugunFiyatlanmayan,
    int AyBelge,
    int AyFiyatlanan,
    int AyFiyatlanmayan,
    int BekleyenSatir,
    int BekleyenBelge,
    int KilitliSatir,
    DateTime? SonIslemUtc);
