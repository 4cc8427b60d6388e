namespace IsYeriApi.Common;

/// <summary>Fiyatlama bekleyen bildirim kararının türü; Yok dışındakiler gövde taşır (Baslangic hariç).</summary>
public enum FiyatlamaBildirimTuru
{
    Yok,
    Baslangic,
    Artis,
    Hatirlatma,
}
