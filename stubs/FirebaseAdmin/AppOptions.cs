// Stand-in for FirebaseAdmin's AppOptions: the credential and project id an app is created with.
using Google.Apis.Auth.OAuth2;

namespace FirebaseAdmin;

public sealed class AppOptions
{
    public GoogleCredential? Credential { get; set; }
    public string? ProjectId { get; set; }
}
