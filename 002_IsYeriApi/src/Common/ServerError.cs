namespace IsYeriApi.Common;

/// <summary>Uçta yakalanan beklenmeyen hatanın referans numarası: günlüğe yazılır, yanıt başlığında döner.</summary>
public static class ServerError
{
    public const string ReferansBasligi = "X-Hata-Ref";

    public static string LogAppError(ILogger logger)
    {
        var referans = Guid.NewGuid().ToString("N")[..12];
        logger.LogError("Uygulama hatası — referans {Referans}", referans);
        return referans;
    }

    /// <summary>İsteği hatası işlenmiş olarak işaretler ve referansı yanıt başlığına koyar.</summary>
    public static void MarkHandled(HttpContext ctx, string referans)
    {
        ctx.Items[ReferansBasligi] = referans;
        ctx.Response.Headers[ReferansBasligi] = referans;
    }
}
