// Stand-in for FirebaseAdmin's FirebaseApp: the default and named apps of the process, each with
// its options and the project id that its messages are sent under.
using Google.Apis.Auth.OAuth2;

namespace FirebaseAdmin;

public sealed class FirebaseApp
{
    private const string VarsayilanAd = "[DEFAULT]";
    private static readonly Dictionary<string, FirebaseApp> Uygulamalar = new();
    private static readonly object Kilit = new();

    private FirebaseApp(AppOptions options, string name)
    {
        Options = options;
        Name = name;
    }

    public string Name { get; }
    public AppOptions Options { get; }

    public static FirebaseApp? DefaultInstance => GetInstance(VarsayilanAd);

    public static FirebaseApp Create(AppOptions options) => Create(options, VarsayilanAd);

    public static FirebaseApp Create(AppOptions options, string name)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrEmpty(name);
        lock (Kilit)
        {
            if (Uygulamalar.ContainsKey(name))
                throw new ArgumentException($"FirebaseApp '{name}' already exists.", nameof(name));
            var app = new FirebaseApp(options, name);
            Uygulamalar[name] = app;
            return app;
        }
    }

    public static FirebaseApp? GetInstance(string name)
    {
        lock (Kilit)
            return Uygulamalar.GetValueOrDefault(name);
    }

    /// <summary>The options' project id, else the service account's; none is an error.</summary>
    internal string ProjeKimligi()
    {
        var proje = Options.ProjectId;
        if (string.IsNullOrWhiteSpace(proje))
            proje = (Options.Credential?.UnderlyingCredential as ServiceAccountCredential)?.ProjectId;
        if (string.IsNullOrWhiteSpace(proje))
            throw new InvalidOperationException($"FirebaseApp '{Name}' has no project id.");
        return proje;
    }
}
