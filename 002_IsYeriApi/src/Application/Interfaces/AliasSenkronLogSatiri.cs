namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Alias senkron koşusunda bir cari ve alan için verilen kararı taşıyan log satırı.
/// </summary>
public sealed record AliasSenkronLogSatiri(
    Guid KosuId,
    string CariKod,
    string Alan,
    string Karar,
    string Eski,
    string Yeni,
    int AdaySayisi,
    bool Yazildi,
    string Not);
