namespace IsYeriApi.Common;

/// <summary>
/// Çek karnesi kaydı.
/// </summary>
public sealed record CekKarneKaydi(
    int Id,
    string Firma,
    string Banka,
    string Onek,
    long IlkNo,
    int Adet,
    bool MikroIzle,
    string BorcluOneki,
    string? Aciklama);

/// <summary>Çek karnesindeki bir yaprağa konan durum işareti.</summary>
public sealed record CekKarneIsareti(
    int KarneId,
    int Sira,
    string Durum,
    string? Not);
