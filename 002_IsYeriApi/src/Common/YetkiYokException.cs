/*
 * Exception that carries only a message, handed straight to Exception.
 */
namespace IsYeriApi.Common;

public class YetkiYokException : Exception
{
    public YetkiYokException(string mesaj) : base(mesaj)
    {
    }
}
