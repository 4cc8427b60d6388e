/*
 * Exception carrying only a caller-supplied message, passed to the base Exception.
 */
namespace IsYeriApi.Common;

public class EBelgeYazmaYetkisiYokException(string mesaj) : Exception(mesaj)
{
}
