using Xunit;

namespace IsYeriApi.Tests;

[Collection("Api")]
public class BaslangicTests(ApiFabrikasi fabrika)
{
    [Fact]
    public async Task Api_veritabani_olmadan_baslar()
    {
        using var istemci = fabrika.CreateClient();
        // A 404 for an unknown route proves the host built and serves requests with no database
        // configured.
        var yanit = await istemci.GetAsync("/yok");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, yanit.StatusCode);
    }
}
