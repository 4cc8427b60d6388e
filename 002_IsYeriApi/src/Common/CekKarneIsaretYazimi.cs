/*
 * Holds a checked leaf mark; Silinecek is true only when Durum and Not are both null.
 */
namespace IsYeriApi.Common;

public sealed record CekKarneIsaretYazimi(
    string? Durum,
    string? Not)
{
    public bool Silinecek => Durum is null && Not is null;
}
