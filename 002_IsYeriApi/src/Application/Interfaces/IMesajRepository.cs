/*
 * Declares data access for in-app messaging: conversations, their members, messages and read
 * markers, plus lookups of active users for announcements and contact lists. Conversation and
 * message ids are long while user ids are int. Membership and role lookups take both a
 * conversation id and a user id, so a caller can check that a user belongs to a conversation
 * before it reads or writes that conversation's messages.
 */
using IsYeriApi.Contracts.Messaging;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Uygulama ici mesajlasma katmani (konusma/mesaj/uye/okundu) veri erisimi.
/// </summary>
public interface IMesajRepository
{
    // Konusma
    Task<long> KonusmaOlusturAsync(string tip, string ad, int olusturanKullaniciId, IReadOnlyList<int> uyeIdleri, CancellationToken ct = default);
    /// <summary>
    /// Returns null when no one-to-one conversation exists between the two users, so the caller can
    /// decide whether to create one.
    /// </summary>
    Task<long?> BireBirKonusmaBulAsync(int kullaniciA, int kullaniciB, CancellationToken ct = default);
    Task<IReadOnlyList<KonusmaDto>> KullaniciKonusmalariniListeleAsync(int kullaniciId, CancellationToken ct = default);
    Task<KonusmaDto> KonusmaGetirAsync(long konusmaId, int kullaniciId, CancellationToken ct = default);
    Task KonusmaDurumGuncelleAsync(long konusmaId, string durum, CancellationToken ct = default);
    Task<bool> KullaniciKonusmadaMiAsync(long konusmaId, int kullaniciId, CancellationToken ct = default);
    Task<string> KullaniciKonusmadakiRolAsync(long konusmaId, int kullaniciId, CancellationToken ct = default);
    /// <summary>
    /// Returns only the member ids, without roles; use KullaniciKonusmadakiRolAsync for a single
    /// user's role.
    /// </summary>
    Task<IReadOnlyList<int>> KonusmaUyeIdleriniGetirAsync(long konusmaId, CancellationToken ct = default);

    // Uye
    Task UyeEkleAsync(long konusmaId, IReadOnlyList<int> kullaniciIdleri, CancellationToken ct = default);
    Task UyeCikarAsync(long konusmaId, int kullaniciId, CancellationToken ct = default);

    // Mesaj
    Task<long> MesajEkleAsync(long konusmaId, int gonderenKullaniciId, string tip, string? icerik, string? ekUrl, string? ekMime, int? ekBoyut, long? cevapMesajId, CancellationToken ct = default);
    /// <summary>
    /// sinceId and beforeId are both nullable and take sets the page size; the result is a paged
    /// list response, not a bare list.
    /// </summary>
    Task<MesajListResponse> MesajlariListeleAsync(long konusmaId, long? sinceId, long? beforeId, int take, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so a message id with no record gives null instead of a DTO.
    /// </summary>
    Task<MesajDto?> MesajGetirAsync(long mesajId, CancellationToken ct = default);
    /// <summary>
    /// Takes the sender's id as well as the message id and returns a bool instead of the edited
    /// message.
    /// </summary>
    Task<bool> MesajDuzenleAsync(long mesajId, int gonderenKullaniciId, string yeniIcerik, CancellationToken ct = default);
    Task<bool> MesajSilAsync(long mesajId, int gonderenKullaniciId, CancellationToken ct = default);

    // Okundu
    Task OkunduIsaretleAsync(long konusmaId, int kullaniciId, long sonOkunanMesajId, CancellationToken ct = default);

    // Duyuru / hedefleme
    Task<IReadOnlyList<int>> AktifKullaniciIdleriniGetirAsync(IReadOnlyList<string> roller, IReadOnlyList<int> haricKullaniciIdleri, CancellationToken ct = default);

    /// <summary>
    /// Verilen kullanici_id'ler icin aktif kullanicilarin rolunu dondurur.
    /// </summary>
    Task<IReadOnlyDictionary<int, string>> AktifKullaniciRolleriniGetirAsync(IReadOnlyCollection<int> kullaniciIdleri, CancellationToken ct = default);

    /// <summary>
    /// Isleyen kullanicinin mesajlasabilecegi kullanicilar. <paramref name="presenceTtlSaniye"/>:
    /// bu kadar saniye icinde cihaz heartbeat'i gorulen kullanicilar cevrimici sayilir.
    /// </summary>
    Task<IReadOnlyList<MesajlasilabilirKullaniciDto>> MesajlasilabilirKullanicilariGetirAsync(int isleyenKullaniciId, int presenceTtlSaniye, CancellationToken ct = default);
}
