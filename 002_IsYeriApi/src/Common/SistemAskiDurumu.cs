namespace IsYeriApi.Common;

/// <summary>Sistem askısının kaydı: kademe ve kullanıcıya gösterilecek mesaj.</summary>
public sealed record SistemAskiDurumu(SistemAskiKademe Kademe, string? Mesaj)
{
    /// <summary>Kayıt yokken ya da okunamadığında geçerli olan durum.</summary>
    public static SistemAskiDurumu Normal { get; } = new(SistemAskiKademe.Normal, null);
}
