/*
 * Stores application users: listing and reading on behalf of a requesting user, creation with a
 * password hash, self-service and admin updates, permanent deletion, per-role deny lists and links
 * to mikro user numbers. Every write takes yapanAdi, and yapanId is nullable only on the two
 * create calls.
 */
using IsYeriApi.Contracts.KullaniciYonetimi;

namespace IsYeriApi.Application.Interfaces;

// Uygulama-DB kullanici yonetimi.
public interface IKullaniciYonetimiRepository
{
    Task<IReadOnlyList<KullaniciSatiri>> ListeleAsync(int isteyenId, CancellationToken ct = default);
    /// <summary>
    /// A nullable result covers an id that yields no row for this requester.
    /// </summary>
    Task<KullaniciSatiri?> OkuAsync(int id, int isteyenId, CancellationToken ct = default);
    // Kullanici olusturmadan once kullanici adinin alinip alinmadigina bakilir.
    Task<bool> KullaniciAdiAlinmisMiAsync(string kullaniciAdi, CancellationToken ct = default);
    /// <summary>
    /// yapanId is nullable here, so a user can be created without an acting user id;
    /// mikroKullaniciNo is an int.
    /// </summary>
    Task<int> OlusturAsync(string kullaniciAdi, string adSoyad, string rol,
        string? temsilciKodu, string sifreHash, int mikroKullaniciNo, int? yapanId, string yapanAdi,
        CancellationToken ct = default);

    // Self-servis: kullanici kendi hesabini okur ve gunceller.
    Task<KendiHesapSatiri?> KendiHesabiOkuAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// aciklama is optional and sits after the CancellationToken, so callers pass it by name or
    /// after ct.
    /// </summary>
    Task<int?> SifreYenileAsync(int id, string yeniHash, int yapanId, string yapanAdi, CancellationToken ct = default, string? aciklama = null);
    Task<int?> BilgiDegistirAsync(int id, string adSoyad, string? temsilciKodu, int yapanId, string yapanAdi, CancellationToken ct = default);

    // Kalici silme.
    Task<KullaniciSilmeSonucu> KaliciSilAsync(int id, int yapanId, string yapanAdi, CancellationToken ct = default);

    // Admin alanlari.
    Task<int?> RolDegistirAsync(int id, string yeniRol, int yapanId, string yapanAdi, CancellationToken ct = default);
    Task<int?> AktiflikDegistirAsync(int id, bool aktif, int yapanId, string yapanAdi, CancellationToken ct = default);
    /// <summary>
    /// Counts active administrators other than haricId, which lets a caller check before a role or
    /// activity change whether another active administrator would remain.
    /// </summary>
    Task<int> DigerAktifYoneticiSayisiAsync(int haricId, CancellationToken ct = default);

    // Rol bazinda kapatilan yetkiler.
    Task<IReadOnlyList<string>> RolDenyListesiAsync(string rol, CancellationToken ct = default);
    /// <summary>
    /// Closing and opening a key for a role both return a bool with the outcome.
    /// </summary>
    Task<bool> YetkiKapatAsync(string rol, string anahtar, int yapanId, string yapanAdi, CancellationToken ct = default);
    Task<bool> YetkiAcAsync(string rol, string anahtar, int yapanId, string yapanAdi, CancellationToken ct = default);

    Task<bool> TemsilciKoduEslesiyorMuAsync(string temsilciKodu, CancellationToken ct = default);

    Task<System.Collections.Generic.IReadOnlyList<MikroKullanicisi>> MikroKullanicilariAsync(CancellationToken ct = default);
    /// <summary>
    /// mikroKullaniciNo is nullable, so the call can set the link to empty as well as to a number.
    /// </summary>
    Task<int?> MikroNoDegistirAsync(int id, short? mikroKullaniciNo, int yapanId, string yapanAdi, string? aciklama, CancellationToken ct = default);

    /// <summary>
    /// Same shape as OlusturAsync except the number is a short mikroNo.
    /// </summary>
    Task<int> OlusturMikroNumarasiylaAsync(string kullaniciAdi, string adSoyad, string rol,
        string? temsilciKodu, string sifreHash, short mikroNo, int? yapanId, string yapanAdi,
        CancellationToken ct = default);
    Task<int> KucukKimlikTavaniAsync(CancellationToken ct = default);
}
