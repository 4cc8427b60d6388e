using System.Text.Json;
using IsYeriApi.Application.Interfaces;

namespace IsYeriApi.Infrastructure.Sistem;

/// <summary>
/// Cloudflared'ın yerel ölçüm ucundan (<c>/ready</c>) açık bağlantı sayısını okur. Adres
/// <c>Kurulum:TunelHazirlikAdresi</c> ayarıdır; ayar yoksa ya da uç yanıt vermezse bilinmez (null).
/// </summary>
public sealed class CloudflaredHazirlik(IHttpClientFactory httpFabrikasi, IConfiguration yapilandirma) : ITunelHazirlik
{
    public async Task<bool?> BagliMiAsync(CancellationToken ct)
    {
        var adres = yapilandirma["Kurulum:TunelHazirlikAdresi"];
        if (string.IsNullOrWhiteSpace(adres))
            return null;
        try
        {
            using var sure = CancellationTokenSource.CreateLinkedTokenSource(ct);
            sure.CancelAfter(TimeSpan.FromSeconds(5));
            using var yanit = await httpFabrikasi.CreateClient().GetAsync(adres.TrimEnd('/') + "/ready", sure.Token);
            using var belge = JsonDocument.Parse(await yanit.Content.ReadAsStringAsync(sure.Token));
            return belge.RootElement.TryGetProperty("readyConnections", out var sayi) && sayi.TryGetInt32(out var n) ? n > 0 : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
