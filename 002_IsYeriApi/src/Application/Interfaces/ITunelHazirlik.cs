namespace IsYeriApi.Application.Interfaces;

/// <summary>Çalışan Cloudflared servisinin Cloudflare'e gerçekten bağlı olup olmadığı.</summary>
public interface ITunelHazirlik
{
    /// <summary>Bağlıysa true, bağlı değilse false, okunamazsa null.</summary>
    Task<bool?> BagliMiAsync(CancellationToken ct);
}
