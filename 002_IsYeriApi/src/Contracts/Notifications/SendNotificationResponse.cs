/*
 * Reports a send outcome as a success flag plus a nullable message identifier and target.
 */
namespace IsYeriApi.Contracts.Notifications;

public sealed record SendNotificationResponse(
    bool Success,
    string? MessageId,
    string? Target);
