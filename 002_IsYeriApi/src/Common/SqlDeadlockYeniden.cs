using Microsoft.Data.SqlClient;

namespace IsYeriApi.Common;

/// <summary>
/// Okuma sorgusunu SQL Server kilitlenme kurbanı (hata 1205) olduğunda kısa bir beklemeyle yeniden dener;
/// son denemenin hatası ve diğer hatalar çağırana geçer.
/// </summary>
public static class SqlDeadlockYeniden
{
    private const int DenemeSayisi = 3;
    private const int KilitlenmeKurbani = 1205;

    public static async Task<T> OkumaAsync<T>(Func<Task<T>> oku, ILogger logger, string etiket, CancellationToken ct)
    {
        for (var deneme = 1; ; deneme++)
        {
            try
            {
                return await oku();
            }
            catch (SqlException ex) when (ex.Number == KilitlenmeKurbani && deneme < DenemeSayisi && !ct.IsCancellationRequested)
            {
                logger.LogWarning("SQL kilitlenmesi ({Etiket}), {Deneme}. deneme yeniden yapılıyor", etiket, deneme);
                await Task.Delay(TimeSpan.FromMilliseconds(100 * deneme), ct);
            }
        }
    }
}
