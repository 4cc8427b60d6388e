namespace IsYeriApi.Contracts.CekSenet;

// Çek/senet görselleri için metadata DTO.

/// <summary>
/// Bir çek/senet satırına ait görsel metadata.
/// </summary>
public sealed record CekGorselDto(
    /// <summary>Görsel kimliği.</summary>
    string Id,
    /// <summary>MIME türü.</summary>
    string Mime,
    /// <summary>Byte cinsinden dosya boyutu.</summary>
    long Boyut,
    /// <summary>Ekleme zamanı (UTC).</summary>
    DateTime EklenmeTarihiUtc);
