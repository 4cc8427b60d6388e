namespace IsYeriApi.Application.Services;

/// <summary>
/// Lisans sunucusu çağrısının sonucu. <see cref="LisansIstemcisi"/> hata durumunda fırlatmaz;
/// başarı bayrağını, yanıtı, hata özetini ve varsa sunucunun hata kodunu bununla döndürür.
/// </summary>
public sealed record LisansCagriSonucu<T>(bool Basarili, T? Yanit, string? HataOzeti, string? HataKodu = null)
    where T : class;
