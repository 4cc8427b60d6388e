namespace IsYeriApi.Contracts.Gelistirici;

/// <summary>Çökme defterinin tek kaydı (nabız paneli, en yeniden eskiye).</summary>
/// <param name="Tur">"surec" (API süreci düştü) ya da "makine" (makine yeniden başladı).</param>
/// <param name="CalismaDakika">Sürecin başlangıcından son sinyaline kadar geçen dakika; bilinmiyorsa null.</param>
public sealed record NabizApiCokmeKaydiDto(
    DateTime ZamanUtc,
    bool ZamanTahmini,
    string Tur,
    string Sebep,
    string CikisKodu,
    string Modul,
    string Surum,
    int? CalismaDakika,
    string Ayrinti);
