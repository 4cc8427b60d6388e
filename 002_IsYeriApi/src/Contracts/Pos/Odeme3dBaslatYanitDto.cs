/*
 * Carries the result of starting a 3D payment: an order id, an HTML form string, two URLs and an
 * expiry time.
 */
namespace IsYeriApi.Contracts.Pos
{
    public record Odeme3dBaslatYanitDto
    {
        public string OrderId { get; init; } = string.Empty;
        public string Html3dForm { get; init; } = string.Empty;
        public string BasariUrl { get; init; } = string.Empty;
        public string HataUrl { get; init; } = string.Empty;
        public DateTime ExpiresAt { get; init; }
    }
}
