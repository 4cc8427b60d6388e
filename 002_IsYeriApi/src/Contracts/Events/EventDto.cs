/*
 * Immutable records for sending a session's diagnostic and metric events, where only the event
 * type is required.
 */
namespace IsYeriApi.Contracts.Events;

/// <summary>
/// Teşhis ve metrik olayları
/// </summary>

public sealed record EventDto(
    string Tip,
    string? Ekran = null,
    string? Hedef = null,
    int? SuresMs = null,
    DateTime? ZamanUtc = null,
    Dictionary<string, string>? EkVeri = null
);

public sealed record SendEventsRequest(
    string OturumId,
    List<EventDto> Eventler
);

/// <summary>
/// Carries a success flag and a count of stored events.
/// </summary>
public sealed record SendEventsResponse(
    bool Basarili,
    int KaydedildiAdet
);
