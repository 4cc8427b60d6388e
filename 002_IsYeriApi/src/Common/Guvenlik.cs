namespace IsYeriApi.Common;

/// <summary>Güvenlikle ilgili akışların kullanıcıya gösterilen metinleri.</summary>
public static class Guvenlik
{
    public const string YetkiliDavetVerildi = "Yetkili girişinin süresi dolmuş: yeniden giriş yapıp işlemi tekrarlayın.";

    /// <summary>Beklenmeyen hatanın kullanıcıya giden hâli: iç ayrıntı yalnız sunucu günlüğündedir.</summary>
    public static string AkisHatasiYaz(Exception ex)
        => "İşlem beklenmeyen bir hatayla durdu (" + ex.GetType().Name + "); ayrıntı sunucu günlüğünde.";
}
