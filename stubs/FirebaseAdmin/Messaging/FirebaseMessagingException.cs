// Stand-in for FirebaseAdmin.Messaging's send error and its error codes.
namespace FirebaseAdmin.Messaging;

public enum MessagingErrorCode
{
    InvalidArgument,
    SenderIdMismatch,
    Unregistered,
}

public sealed class FirebaseMessagingException(MessagingErrorCode? messagingErrorCode, string message)
    : Exception(message)
{
    public MessagingErrorCode? MessagingErrorCode { get; } = messagingErrorCode;
}
