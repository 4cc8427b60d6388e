/*
 * Init-only records for staff "paper ran out" notifications: each item carries a user, the day, a
 * send time and an approved count, and the list adds an unread count and an optional last-seen
 * time.
 */
using System;
using System.Collections.Generic;

namespace IsYeriApi.Contracts.Bildirim;

/// <summary>Personele düşen "kağıdı bitti" bildirimi.</summary>
public sealed record KagitBittiBildirimDto
{
    public int KullaniciId { get; init; }

    public string KullaniciAdi { get; init; }

    public string AdSoyad { get; init; }

    public DateTime Gun { get; init; }
    public DateTime GonderimT { get; init; }
    public int OnaylananSayi { get; init; }
}

/// <summary>"Kağıdı bitti" bildirimlerinin listesi.</summary>
public sealed record KagitBittiBildirimListesi
{
    /// <summary>
    /// Defaults to empty, so an omitted list holds zero items rather than null.
    /// </summary>
    public IReadOnlyList<KagitBittiBildirimDto> Kayitlar { get; init; } = [];

    public int OkunmamisSayi { get; init; }

    public DateTime? SonGorulenZaman { get; init; }
}
