// Stand-in for FirebaseAdmin.Messaging's message types: one message, its target, data and the
// notification with its Android and APNs parts.
namespace FirebaseAdmin.Messaging;

public sealed class Message
{
    public string? Token { get; set; }
    public string? Topic { get; set; }
    public IReadOnlyDictionary<string, string>? Data { get; set; }
    public Notification? Notification { get; set; }
    public AndroidConfig? Android { get; set; }
    public ApnsConfig? Apns { get; set; }
}

public sealed class Notification
{
    public string? Title { get; set; }
    public string? Body { get; set; }
}

/// <summary>
/// FirebaseAdmin also has Normal; this stub offers only High.
/// </summary>
public enum Priority
{
    High,
}

public sealed class AndroidConfig
{
    public Priority? Priority { get; set; }
    public AndroidNotification? Notification { get; set; }
}

public sealed class AndroidNotification
{
    public string? ChannelId { get; set; }
    public string? Sound { get; set; }
    public DateTime EventTimestamp { get; set; }
}

public sealed class ApnsConfig
{
    public Aps? Aps { get; set; }
    public IReadOnlyDictionary<string, string>? Headers { get; set; }
}

public sealed class Aps
{
    public string? Sound { get; set; }
    public int? Badge { get; set; }
    public string? ThreadId { get; set; }
}
