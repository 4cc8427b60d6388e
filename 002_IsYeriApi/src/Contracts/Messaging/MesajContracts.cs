/*
 * Immutable message records: one shape for reading a message and two request bodies for sending a
 * message or editing its content.
 */
using System;

namespace IsYeriApi.Contracts.Messaging
{
    public sealed record MesajDto(
        long Id,
        long KonusmaId,
        int GonderenKullaniciId,
        string GonderenAdSoyad,
        string Tip,
        string Icerik,
        string? EkUrl,
        string? EkMime,
        int? EkBoyut,
        long? CevapMesajId,
        DateTime OlusturmaTarihi,
        DateTime? DuzenlemeTarihi,
        bool SilindiMi);

    /// <summary>
    /// Only Icerik is required here; Tip defaults to "metin" and every other field defaults to null
    /// when omitted.
    /// </summary>
    public sealed record MesajGonderRequest(
        string Icerik,
        string Tip = "metin",
        string? EkUrl = null,
        string? EkMime = null,
        int? EkBoyut = null,
        long? CevapMesajId = null);

    public sealed record MesajDuzenleRequest(string Icerik);
}
