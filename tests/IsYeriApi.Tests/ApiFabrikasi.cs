using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace IsYeriApi.Tests;

/// <summary>The API through its own Program, in Development so that every registration is checked at the start.</summary>
public sealed class ApiFabrikasi : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment("Development");
}

[CollectionDefinition("Api")]
public sealed class ApiKoleksiyonu : ICollectionFixture<ApiFabrikasi> { }
