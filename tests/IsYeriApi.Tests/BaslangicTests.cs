using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace IsYeriApi.Tests;

public class BaslangicTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _fabrika;
    public BaslangicTests(WebApplicationFactory<Program> fabrika) => _fabrika = fabrika;

    [Fact]
    public async Task Api_veritabani_olmadan_baslar()
    {
        using var istemci = _fabrika.CreateClient();
        var yanit = await istemci.GetAsync("/yok");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, yanit.StatusCode);
    }
}
