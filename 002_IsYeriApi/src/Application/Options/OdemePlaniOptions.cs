/*
 * Binds the "Patron:Odemeler" user list, which stays empty when the key is absent.
 */
namespace IsYeriApi.Application.Options;
public sealed class OdemePlaniOptions
{
    public const string SectionName = "Patron:Odemeler";
    public string[] Kullanicilar { get; set; } = [];
}
