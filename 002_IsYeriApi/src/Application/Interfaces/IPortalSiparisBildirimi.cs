namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Portal'dan sipariş düşünce cari hesabın plasiyerine anlık sistem bildirimi.
/// </summary>
public interface IPortalSiparisBildirimi
{
    /// <summary>
    /// The order is named by seri and sira. genelToplam is passed in by the caller.
    /// </summary>
    Task BildirAsync(string seri, int sira, decimal genelToplam, CancellationToken ct = default);
}
