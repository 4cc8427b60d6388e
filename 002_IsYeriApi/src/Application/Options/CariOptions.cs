/*
 * Allows opening when AcmaAcik is set or the scope is exactly "sales:gelistirici".
 */
namespace IsYeriApi.Application.Options;

public class CariOptions
{
    public const string SectionName = "Cari";
    public bool AcmaAcik { get; set; }

    public bool AcikMi(string scope) => AcmaAcik || scope == "sales:gelistirici";
}
