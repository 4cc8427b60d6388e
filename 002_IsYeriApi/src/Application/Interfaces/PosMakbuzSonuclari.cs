namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// İptal/tam iade sonrası Mikro makbuzunun geri alınması.
/// </summary>
public enum MakbuzGeriAlSonuc
{
    /// <summary>Tahsilatın kesilmiş makbuzu yok; yapılacak bir şey yok.</summary>
    MakbuzYok,
    Silindi,
    /// <summary>Makbuz kilitli ya da çek/kart portföyünde işlem görmüş; elle silinmeli.</summary>
    Muhasebelesmis,
    /// <summary>Makbuz satırları tekil eşleşmedi; yabancı satıra dokunulmadı.</summary>
    PortfoyBelirsiz
}

/// <summary>
/// Kısmi iade sonrası Mikro makbuzunun kalan tutara güncellenmesi.
/// </summary>
public enum MakbuzGuncelleSonuc
{
    MakbuzYok,
    Guncellendi,
    /// <summary>Kümülatif iade tutarın tamamına ulaştı; makbuz silindi.</summary>
    Silindi,
    Muhasebelesmis,
    PortfoyBelirsiz
}
