/*
 * Writes the bytes to a randomly named temp file in the target's folder, then moves it over the
 * target. The move is retried on IO or access errors, and the finally block deletes the temp file
 * if it is still there.
 */
namespace IsYeriApi.Common;

/// <summary><b>Dosyayı gerçek adının üzerinde değil, aynı klasörde başka bir adda yazıp
/// <c>File.Move(overwrite:true)</c> ile yerine taşır.</b></summary>
public static class DosyaYazimi
{
    private const int AzamiDeneme = 6;

    private static bool YenidenDenenir(Exception ex)
        => ex is IOException or UnauthorizedAccessException;

    public static async Task AtomikYazAsync(string hedefYol, byte[] veri, CancellationToken ct = default)
    {
        var klasor = Path.GetDirectoryName(hedefYol)
                     ?? throw new ArgumentException("Hedef yolun klasörü yok.", nameof(hedefYol));

        Directory.CreateDirectory(klasor);
        // Keeping the temp file in the same folder puts the move on the same volume as the target.
        var gecici = Path.Combine(klasor, $".yaz-{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllBytesAsync(gecici, veri, ct);
            var deneme = 1;
            while (true)
            {
                try
                {
                    File.Move(gecici, hedefYol, overwrite: true);
                    return;
                }
                catch (Exception ex) when (YenidenDenenir(ex) && deneme < AzamiDeneme)
                {
                    // The waits grow as 20, 40, 60, 80 and 100 ms, which gives five retries.
                    // Cancellation during a wait throws.
                    await Task.Delay(20 * deneme, ct);
                }
                deneme++;
            }
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the exception already in flight.
            try
            {
                if (File.Exists(gecici))
                    File.Delete(gecici);
            }
            catch { }
        }
    }
}
