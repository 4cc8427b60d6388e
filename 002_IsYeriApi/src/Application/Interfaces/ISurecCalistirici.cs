namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Harici bir uygulamayı verilen argümanlarla ve zaman aşımıyla çalıştırır.
/// </summary>
public interface ISurecCalistirici
{
    /// <summary>
    /// Runs the exe with the given arguments, bounded by the timeout and the token.
    /// </summary>
    Task<SurecSonucu> CalistirAsync(
        string exe, IReadOnlyList<string> argumanlar, TimeSpan zamanAsimi,
        CancellationToken ct = default);
}
