/*
 * Resolves a type string to Iade only when it trims to "iade", ignoring case; null or any other
 * text gives Satis.
 */
namespace IsYeriApi.Contracts.Fatura;

public static class BekleyenIrsaliyeTuruCozucu
{
    public static BekleyenIrsaliyeTuru Coz(string? tur) =>
        string.Equals(tur?.Trim(), "iade", StringComparison.OrdinalIgnoreCase)
            ? BekleyenIrsaliyeTuru.Iade
            : BekleyenIrsaliyeTuru.Satis;
}
