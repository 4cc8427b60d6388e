namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Reads recorded state for a named service, feeding API status and system info screens.
/// </summary>
public interface IServisKaydi
{
    /// <summary>API durumu / sistem bilgisi ekranları için sorgu sonucu.</summary>
    ServisKaydiBilgisi Oku(string servisAdi);
}
