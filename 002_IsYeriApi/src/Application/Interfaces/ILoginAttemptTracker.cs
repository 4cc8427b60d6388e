namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Hatali giris denemesi sayaclari icin.
/// </summary>
public interface ILoginAttemptTracker
{
    /// <summary>True ise bu kullanici_adi icin giris denemesi engellenmeli.</summary>
    bool IsLockedOut(string kullaniciAdi);

    /// <summary>Basarisiz giriste cagrilir; sayac arttirilir ve gerekirse lockout acilir.</summary>
    void RecordFailure(string kullaniciAdi);

    /// <summary>Basarili giriste ilgili kullanici kaydi temizlenir.</summary>
    void RecordSuccess(string kullaniciAdi);

    /// <summary>Engelin kalan suresi.</summary>
    TimeSpan? GetRemainingLockout(string kullaniciAdi);
}
