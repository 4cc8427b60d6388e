using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace IsYeriApi.Tests.Setup;

[Collection("Api")]
public class IstemciTests(ApiFabrikasi fabrika)
{
    [Fact]
    public async Task Cokme_raporu_girissiz_alinir()
    {
        using var istemci = fabrika.CreateClient();
        // A 9000-character log tail, sent without credentials, must still be accepted with 204.
        var yanit = await istemci.PostAsJsonAsync("/istemci/cokme", new { surum = "2.1.0", gunlukKuyrugu = new string('x', 9000) });
        Assert.Equal(HttpStatusCode.NoContent, yanit.StatusCode);
    }
}
