/*
 * Portal section settings: three switches that default to off and a short user number that
 * defaults to zero.
 */
namespace IsYeriApi.Application.Options;

public class PortalDavetOptions
{
    public const string SectionName = "Portal";

    public bool HesapAcmaAcik { get; set; }

    public bool SiparisIptalAcik { get; set; }

    public bool CokluGrMerkezAcik { get; set; }

    public short MikroKullaniciNo { get; set; }
}
