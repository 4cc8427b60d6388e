namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Kalemi plandan çıkarmanın sonucu.
/// </summary>
public enum OdemeCikarSonuc
{
    Cikarildi,
    Bulunamadi,
    MikroKalemiYok
}
