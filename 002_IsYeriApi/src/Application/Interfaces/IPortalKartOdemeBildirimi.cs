namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Kart başarıyla çekildiğinde ilgili plasiyere anlık sistem bildirimi
/// — best-effort; bildirim hatası çekim sonucunu ASLA bozmaz.
/// </summary>
public interface IPortalKartOdemeBildirimi
{
    /// <summary>
    /// Takes only the orderId of the charged payment. No amount or recipient is passed.
    /// </summary>
    Task BildirAsync(string orderId, CancellationToken ct = default);
}
