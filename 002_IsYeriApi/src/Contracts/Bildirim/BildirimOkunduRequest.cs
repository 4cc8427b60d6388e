namespace IsYeriApi.Contracts.Bildirim;

/// <summary>
/// Okundu işaretlenecek bildirim türü; boşsa "siparis_onay".
/// </summary>
public sealed record BildirimOkunduRequest(string? Tipi);
