using System.Net;
using Xunit;

namespace IsYeriApi.Tests.Deliveries;

[Collection("Api")]
public class KatalogTests(ApiFabrikasi fabrika)
{
    [Fact]
    public async Task Katalog_listesi_ve_bilinmeyen_onizleme()
    {
        using var istemci = fabrika.CreateClient();
        var liste = await istemci.GetAsync("/kataloglar");
        Assert.Equal(HttpStatusCode.OK, liste.StatusCode);
        // The list comes back as a JSON array even when it is empty.
        Assert.StartsWith("[", await liste.Content.ReadAsStringAsync());

        // An unknown catalog id yields 404 rather than an error page.
        var onizleme = await istemci.GetAsync("/kataloglar/yok/onizleme");
        Assert.Equal(HttpStatusCode.NotFound, onizleme.StatusCode);
    }
}
