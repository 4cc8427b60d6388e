using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Cari;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace IsYeriApi.Tests.Core;

public sealed class PortalMakbuzKurallariTests
{
    private static readonly TahsilatMakbuzOptions Ayar = new() { GizliSeri = "GZ" };

    /// <summary>
    /// Null means the request was not rejected. Otherwise this is the HTTP status of the rejecting
    /// result.
    /// </summary>
    private static int? Durum(IResult? sonuc) => (sonuc as IStatusCodeHttpResult)?.StatusCode;

    [Fact]
    public void Portal_yalniz_tahsilat_makbuzunu_verir_gizli_seri_yokmus_gibi()
    {
        Assert.Null(PortalMakbuzKurallari.Reddedilsin(1, "TM", 5, Ayar));
        Assert.Null(PortalMakbuzKurallari.Reddedilsin(1, null, 5, Ayar));
        // Type 64 and a zero sequence are both rejected as bad requests.
        Assert.Equal(400, Durum(PortalMakbuzKurallari.Reddedilsin(64, "TM", 5, Ayar)));
        Assert.Equal(400, Durum(PortalMakbuzKurallari.Reddedilsin(1, "TM", 0, Ayar)));
        // Hidden-series matching ignores case and surrounding spaces. It answers 404, so the
        // receipt looks nonexistent rather than forbidden.
        Assert.Equal(404, Durum(PortalMakbuzKurallari.Reddedilsin(1, " gz ", 5, Ayar)));
        // An empty GizliSeri hides nothing, even for the series "GZ".
        Assert.Null(PortalMakbuzKurallari.Reddedilsin(1, "GZ", 5, new TahsilatMakbuzOptions { GizliSeri = "" }));
    }

    [Fact]
    public void Satirlardan_biri_gizli_seride_ise_makbuz_bulunamaz()
    {
        // One line in the hidden series, matched case-insensitively, is enough to hide the whole
        // receipt.
        Assert.True(PortalMakbuzKurallari.SatirlardaGizliSeriVar(
            [new CariHareketKalemDto { Seri = "TM" }, new CariHareketKalemDto { Seri = "gz" }], Ayar));
        Assert.False(PortalMakbuzKurallari.SatirlardaGizliSeriVar([new CariHareketKalemDto { Seri = "TM" }], Ayar));
    }
}
