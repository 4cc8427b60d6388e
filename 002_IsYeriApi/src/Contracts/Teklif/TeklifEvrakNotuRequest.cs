/*
 * Init-only record holding one optional EvrakNotu string, which is null when not supplied.
 */
namespace IsYeriApi.Contracts.Teklif;

public record TeklifEvrakNotuRequest
{
    public string? EvrakNotu { get; init; }
}
