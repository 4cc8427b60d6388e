/*
 * Settings for the "Security" section name: ApiKey, AskiKey and LegacyApiKeyFallbackEnabled, which
 * is on by default.
 */
namespace IsYeriApi.Security;

public class ApiSecurityOptions
{
    public const string SectionName = "Security";

    public string ApiKey { get; init; } = string.Empty;

    public bool LegacyApiKeyFallbackEnabled { get; init; } = true;

    public string AskiKey { get; init; } = string.Empty;
}
