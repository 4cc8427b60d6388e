using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace IsYeriApi.Tests;

/// <summary>The API through its own Program, in Development so that every registration is checked at the start.</summary>
public sealed class ApiFabrikasi : WebApplicationFactory<Program>
{
    // Her test sunucusu ayar dosyalarını izler; inotify yerine yoklama, kullanıcı başına 128 izleyici sınırına takılmaz.
    static ApiFabrikasi() => Environment.SetEnvironmentVariable("DOTNET_USE_POLLING_FILE_WATCHER", "true");

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment("Development");

    /// <summary>
    /// SQL Server yerine bağlantıyı kabul edip hemen kapatan bir loopback dinleyicisinin bağlantı dizesi: SqlClient
    /// oraya gerçekten gider ve hemen hata alır (kapalı portta olduğu gibi saniyelerce beklemez).
    /// </summary>
    public static string SqlDizesi { get; } = SqlDinleyiciBaslat();

    private static string SqlDinleyiciBaslat()
    {
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        _ = Task.Run(async () => { while (true) (await dinleyici.AcceptSocketAsync()).Dispose(); });
        return $"Server=127.0.0.1,{((IPEndPoint)dinleyici.LocalEndpoint).Port};Database=x;User Id=u;Password=p;TrustServerCertificate=true";
    }
}

[CollectionDefinition("Api")]
public sealed class ApiKoleksiyonu : ICollectionFixture<ApiFabrikasi> { }
