using Microsoft.Extensions.Options;

namespace IsYeriApi.Tests.Stock;

/// <summary>Testlerde sabit değerli IOptionsMonitor.</summary>
internal sealed class SabitAyar<T>(T deger) : IOptionsMonitor<T>
{
    public T CurrentValue => deger;
    public T Get(string? name) => deger;
    /// <summary>
    /// The value never changes, so no listener is ever called.
    /// </summary>
    public IDisposable? OnChange(Action<T, string?> listener) => null;
}
