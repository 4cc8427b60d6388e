/*
 * These records carry a permission repair: missing permissions with their modules, credentials for
 * the request, each grant text with its error, and before and after states.
 */
namespace IsYeriApi.Contracts.Gelistirici;

public sealed record YetkiEksikDto(
    string Veritabani,
    string Tablo,
    string Yetki,
    string Kolon,
    IReadOnlyList<string> Moduller);

public sealed class YetkiOnarIstek
{
    public string Kullanici { get; init; }
    public string Sifre { get; init; }
}

public sealed record YetkiGrantDto(string Veritabani, string Metin, string Hata);

public sealed class YetkiOnarimSonucuDto
{
    /// <summary>
    /// The defaults give a new state object and an empty grant list, so an uninitialized result
    /// never exposes null here.
    /// </summary>
    public YetkiDurumuDto Once { get; init; } = new();
    public IReadOnlyList<YetkiGrantDto> Grantler { get; init; } = [];
    public YetkiDurumuDto Sonra { get; init; } = new();
}
