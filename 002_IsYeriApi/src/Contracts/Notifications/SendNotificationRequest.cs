/*
 * Describes a notification to send; only Title and Body are required, and every other field
 * defaults to null.
 */
namespace IsYeriApi.Contracts.Notifications;

public sealed record SendNotificationRequest(
    string Title,
    string Body,
    string? Topic = null,
    string? Token = null,
    int? KullaniciId = null,
    string? Type = null,
    string? PlayStoreUrl = null,
    Dictionary<string, string>? Data = null,
    string? AndroidChannelId = null,
    string? AppId = null);
