/*
 * Declares push sending in two forms: a single request, and a bulk request sent to one app id with
 * optional extra key/value data.
 */
using IsYeriApi.Contracts.Gelistirici;
using IsYeriApi.Contracts.Notifications;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Push bildirim uygulama siniri.
/// </summary>
public interface INotificationService
{
    Task<SendNotificationResponse> SendAsync(SendNotificationRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// ekVeri defaults to null, so callers with no extra data can leave it out.
    /// </summary>
    Task<TopluBildirimSonucu> SendToAppAsync(
        TopluBildirimIstegi istek,
        string appId,
        IReadOnlyDictionary<string, string>? ekVeri = null,
        CancellationToken cancellationToken = default);
}
