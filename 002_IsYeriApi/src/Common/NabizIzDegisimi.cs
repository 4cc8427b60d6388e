namespace IsYeriApi.Common;

/// <summary>Açık bir uyarının bildirilen izi ile şimdiki izi arasındaki değişimin kararı.</summary>
public enum NabizIzDegisimi
{
    /// <summary>Değişim bildirilmez, satır yalnız tazelenir.</summary>
    Sus,

    /// <summary>Hafifleme: yeni iz bildirilmeden kaydedilir.</summary>
    SessizKaydet,

    /// <summary>Yeniden bildirilir.</summary>
    Bildir,
}
