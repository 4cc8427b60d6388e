namespace IsYeriApi.Common;

/// <summary>
/// İstek boyunca geçerli çalışma firması kodunu taşır.
/// </summary>
public static class CalismaFirmasiBaglami
{
    public const string Baslik = "X-Calisma-Firmasi";

    /// <summary>
    /// AsyncLocal makes the values follow the async flow of one request and not leak into parallel
    /// requests.
    /// </summary>
    private static readonly AsyncLocal<string?> Gecerli = new();

    private static readonly AsyncLocal<string?> Cozulen = new();

    public static string? Kod => Gecerli.Value;

    /// <summary>
    /// Bilinen firmalara göre çözülmüş kod; kapsam açılmamışsa null.
    /// </summary>
    public static string? CozulmusKod => Cozulen.Value;

    /// <param name="kod">Ham firma kodu; çözülmüş kod olarak da aynısı kullanılır.</param>
    public static IDisposable Kullan(string? kod) => new Kapsam(kod, kod);

    /// <summary>
    /// Ham kodu ve çözülmüş kodu ayrı ayrı kapsama alır; kapsam atılınca
    /// önceki değerler geri gelir.
    /// </summary>
    public static IDisposable Kullan(string? kod, string? cozulmusKod) => new Kapsam(kod, cozulmusKod);

    private sealed class Kapsam : IDisposable
    {
        private readonly string? _onceki;
        private readonly string? _oncekiCozulmus;
        private bool _atildi;

        /// <summary>
        /// Previous values are saved before overwriting so nested scopes restore the outer firm on
        /// dispose.
        /// </summary>
        public Kapsam(string? kod, string? cozulmusKod)
        {
            _onceki = Gecerli.Value;
            _oncekiCozulmus = Cozulen.Value;
            Gecerli.Value = Sadelestir(kod);
            Cozulen.Value = Sadelestir(cozulmusKod);
        }

        /// <summary>
        /// Blank or whitespace codes become null, so "no firm" has a single form.
        /// </summary>
        private static string? Sadelestir(string? deger) =>
            string.IsNullOrWhiteSpace(deger) ? null : deger.Trim();

        public void Dispose()
        {
            // Disposing twice would restore stale values over a newer scope, so later calls do
            // nothing.
            if (_atildi) return;
            _atildi = true;
            Gecerli.Value = _onceki;
            Cozulen.Value = _oncekiCozulmus;
        }
    }
}
