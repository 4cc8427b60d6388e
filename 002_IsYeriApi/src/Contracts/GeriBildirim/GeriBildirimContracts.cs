namespace IsYeriApi.Contracts.GeriBildirim;

/// <summary>
/// Yeni geri bildirim: kategori 'oneri' | 'sikayet' | 'hata'; başlık boşsa içeriğin ilk
/// satırından türetilir.
/// </summary>
public sealed record GeriBildirimOlusturIstek(
    string? Kategori,
    string? Icerik,
    string? Baslik = null,
    string? CihazMeta = null);

/// <summary>
/// Liste satırı; Okunmamis, listeyi isteyen tarafın (kullanıcı ya da geliştirici) okumadığı
/// mesaj sayısıdır.
/// </summary>
public sealed record GeriBildirimOzetDto(
    long Id,
    int KullaniciId,
    string? KullaniciAdi,
    string Kategori,
    string Baslik,
    string Durum,
    DateTime OlusturmaT,
    DateTime SonMesajT,
    int Okunmamis);

/// <summary>Geri bildirimin tamamı ve mesajları, eskiden yeniye.</summary>
public sealed record GeriBildirimDetayDto(
    long Id,
    int KullaniciId,
    string? KullaniciAdi,
    string Kategori,
    string Baslik,
    string Icerik,
    string Durum,
    string? CihazMeta,
    DateTime OlusturmaT,
    DateTime? CozulmeT,
    IReadOnlyList<GeriBildirimMesajDto> Mesajlar);

/// <summary>Konuya yazılmış bir mesaj; Gelistirici, destek tarafının yazdığını gösterir.</summary>
public sealed record GeriBildirimMesajDto(
    long Id,
    int GonderenId,
    bool Gelistirici,
    string Icerik,
    DateTime OlusturmaT);

/// <summary>Konuya yazılan mesaj.</summary>
public sealed record GeriBildirimMesajIstek(string? Icerik);
