namespace IsYeriApi.Common;

/// <summary>
/// Makbuz/faturayı kesenin rolü ile TemsilciKodu/KendiKodu bilgisi
/// (bkz. <see cref="MakbuzSaticiKodu.Coz"/>).
/// </summary>
public sealed record MakbuzKeseni(string? Rol, string? TemsilciKodu, string? KendiKodu)
{
    /// <summary>
    /// Role comparison ignores surrounding spaces and letter case.
    /// </summary>
    public bool PortalMusterisi =>
        string.Equals(Rol?.Trim(), "musteri", StringComparison.OrdinalIgnoreCase);
}
