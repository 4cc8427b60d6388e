namespace IsYeriApi.Application.Interfaces;

/// <summary>Mikro web API'sinden belge isteğinin sonucu.</summary>
public enum MikroBelgeDurum
{
    Tamam,
    Bulunamadi,
    Hata,
    /// <summary>MikroApi ayarları eksik.</summary>
    Yapilandirilmamis,
}

/// <summary>Belgenin kaynağı; değeri Mikro'ya <c>kaynakTipi</c> olarak gider.</summary>
public enum MikroBelgeYonu
{
    Gelen,
    Satis,
    Dalreza,
}

public enum MikroGelenBelgeTuru
{
    Fatura,
    Irsaliye,
}
