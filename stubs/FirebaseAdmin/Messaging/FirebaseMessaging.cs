// Stand-in for FirebaseAdmin.Messaging's FirebaseMessaging. Firebase's push service can't be had
// here: SendAsync writes the message as one JSON line to the console output ("FCM <name> <json>"),
// where a run can read it back, and answers with the message name made from the app's project id
// and the message.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FirebaseAdmin.Messaging;

public sealed class FirebaseMessaging
{
    private static readonly JsonSerializerOptions JsonAyar = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly FirebaseApp _app;

    private FirebaseMessaging(FirebaseApp app) => _app = app;

    public static FirebaseMessaging GetMessaging(FirebaseApp app)
    {
        ArgumentNullException.ThrowIfNull(app);
        return new FirebaseMessaging(app);
    }

    public Task<string> SendAsync(Message message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        // A message goes to exactly one target.
        if (string.IsNullOrEmpty(message.Token) == string.IsNullOrEmpty(message.Topic))
            throw new ArgumentException("Exactly one of Token and Topic must be set.", nameof(message));
        cancellationToken.ThrowIfCancellationRequested();

        var json = JsonSerializer.Serialize(message, JsonAyar);
        var ozet = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16];
        var ad = $"projects/{_app.ProjeKimligi()}/messages/{ozet}";
        Console.Out.WriteLine($"FCM {ad} {json}");
        return Task.FromResult(ad);
    }
}
