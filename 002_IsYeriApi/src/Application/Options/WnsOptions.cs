/*
 * Options bound from the "Wns" section; all three credential strings start empty and are
 * init-only.
 */
namespace IsYeriApi.Application.Options;

public sealed class WnsOptions
{
    public const string SectionName = "Wns";

    /// <summary>
    /// Computed on each read, so it stays false until all three values are set to non-blank text.
    /// </summary>
    public bool Yapilandirildi =>
        !string.IsNullOrWhiteSpace(TenantId) &&
        !string.IsNullOrWhiteSpace(ClientId) &&
        !string.IsNullOrWhiteSpace(ClientSecret);

    public string TenantId { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
    public string ClientSecret { get; init; } = string.Empty;
}
