namespace IsYeriApi.Common;

/// <summary>
/// Firmanın cari hesaplarının o anki durumu.
/// Pozitif <see cref="Alacagimiz"/> diğer firmaların bize borçlu olduğu,
/// pozitif <see cref="Borcumuz"/> ise bizim onlara borçlu olduğumuz demektir.
/// </summary>
public sealed record PatronCariHam(
    decimal Alacagimiz, int BorcluSayisi,
    decimal Borcumuz, int AlacakliSayisi,
    decimal GrupIciAlacak, int GrupIciBorclu,
    decimal GrupIciBorc, int GrupIciAlacakli,
    IReadOnlyList<Contracts.Patron.PatronCariSatiriDto> DisBorclular,
    IReadOnlyList<Contracts.Patron.PatronCariSatiriDto> DisAlacaklilar,
    IReadOnlyList<PatronCariGrupSatiri> GrupCarileri,
    IReadOnlyList<PatronCariGrupSatiri>? OrtakCarileri = null,
    decimal IrsaliyeSatis = 0m, decimal IrsaliyeIade = 0m,
    int IrsaliyeCariSayisi = 0,
    IReadOnlyList<PatronCariDovizSatiri>? DovizliCariler = null,
    PatronDovizKuru? UygulananKur = null,
    bool GuncelKurDenendi = false);

/// <summary>
/// Tek bir döviz cinsli carinin TL ve döviz cinsinden bakiyesi.
/// </summary>
public sealed record PatronCariDovizSatiri(
    string Kod, string Unvan, int DovizCinsi,
    decimal TlBakiye, decimal DovizBakiye);
