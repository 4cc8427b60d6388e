using System.Security.Cryptography;
using System.Text.Json;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Notifications;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IsYeriApi.Tests.Accounts;

[Collection("Api")]
public class FirebaseGonderimTests(ApiFabrikasi fabrika)
{
    [Fact]
    public async Task Bildirim_programin_kaydettigi_servisle_token_hedefine_gider()
    {
        // Servis hesabı dosyası: Google.Apis.Auth'un okuduğu biçimde, anahtar test anında üretilir.
        var yol = Path.Combine(Path.GetTempPath(), $"firebase-test-{Guid.NewGuid():N}.json");
        // The signing key is generated fresh for each run, so no real credential is stored on
        // disk. The file is removed in the finally block.
        using (var rsa = RSA.Create(2048))
            await File.WriteAllTextAsync(yol, JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["type"] = "service_account",
                ["project_id"] = "isyeri-test",
                ["private_key_id"] = "1",
                ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
                ["client_email"] = "push@isyeri-test.iam.gserviceaccount.com",
                ["client_id"] = "1",
            }));

        // Console.Out is process-wide, so the original writer is always restored in finally.
        // Otherwise later tests would keep writing into this StringWriter.
        var eski = Console.Out;
        var cikti = new StringWriter();
        try
        {
            await using var api = fabrika.WithWebHostBuilder(b => b.UseSetting("Firebase:ServiceAccountJsonPath", yol));
            using var kapsam = api.Services.CreateScope();
            var servis = kapsam.ServiceProvider.GetRequiredService<FirebaseNotificationService>();

            // Redirection starts only after the host is built, so startup output does not land in
            // cikti.
            Console.SetOut(cikti);
            var yanit = await servis.SendAsync(new SendNotificationRequest(
                "Fiyat bekliyor", "3 fatura", Token: " cihaz-1 ", Type: "fiyatlama_bekleyen",
                Data: new() { ["title"] = "ezilir", ["faturaId"] = "7" }));

            Assert.True(yanit.Success);
            Assert.Equal("token", yanit.Target);
            Assert.StartsWith("projects/isyeri-test/messages/", yanit.MessageId);
            // The sent payload is read back from a console line of the form "FCM <messageId>
            // <json>". Single fails if that line is missing or appears twice.
            var satir = cikti.ToString().Split('\n').Single(s => s.StartsWith("FCM " + yanit.MessageId + " "));
            using var mesaj = JsonDocument.Parse(satir[("FCM " + yanit.MessageId + " ").Length..]);
            var kok = mesaj.RootElement;
            // The token is trimmed: " cihaz-1 " is sent and "cihaz-1" is expected.
            Assert.Equal("cihaz-1", kok.GetProperty("token").GetString());
            Assert.False(kok.TryGetProperty("topic", out _));
            // The request title overrides a "title" key in Data ("ezilir" is discarded). Other
            // Data keys pass through unchanged.
            Assert.Equal("Fiyat bekliyor", kok.GetProperty("data").GetProperty("title").GetString());
            Assert.Equal("7", kok.GetProperty("data").GetProperty("faturaId").GetString());
            Assert.Equal("fiyatlama_bekleyen", kok.GetProperty("data").GetProperty("type").GetString());
            // The channel is fixed, while the collapse id on the next line is taken from Type.
            Assert.Equal("tekno_sales_default", kok.GetProperty("android").GetProperty("notification").GetProperty("channelId").GetString());
            Assert.Equal("fiyatlama_bekleyen", kok.GetProperty("apns").GetProperty("headers").GetProperty("apns-collapse-id").GetString());
        }
        finally
        {
            Console.SetOut(eski);
            File.Delete(yol);
        }
    }
}
