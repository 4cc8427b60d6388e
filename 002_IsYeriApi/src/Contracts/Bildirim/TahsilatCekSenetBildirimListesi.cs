/*
 * Wraps cheque/bill collection notifications with an unread count and an optional last-seen time;
 * Kayitlar defaults to empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace IsYeriApi.Contracts.Bildirim;

/// <summary>
/// Tahsilat çek/senet bildirimlerinin listesi.
/// </summary>
public sealed record TahsilatCekSenetBildirimListesi
{
    public IReadOnlyList<TahsilatCekSenetBildirimDto> Kayitlar { get; init; } = [];

    public int OkunmamisSayi { get; init; }
    public DateTime? SonGorulenZaman { get; init; }
}
