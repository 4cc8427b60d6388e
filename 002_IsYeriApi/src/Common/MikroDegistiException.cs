namespace IsYeriApi.Common;

/// <summary>
/// Mikro tarafındaki bir değişiklik nedeniyle işlemin sürdürülemediğini bildirir.
/// </summary>
public class MikroDegistiException : Exception
{
    /// <summary>
    /// The message is passed to the base exception unchanged.
    /// </summary>
    public MikroDegistiException(string mesaj) : base(mesaj) { }
}
