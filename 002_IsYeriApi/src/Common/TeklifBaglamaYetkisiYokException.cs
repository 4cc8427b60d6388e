using System;

namespace IsYeriApi.Common;

/// <summary>
/// Teklif bağlama kuralına aykırı durumda kullanıcıya mesajla bildirilen istisna.
/// </summary>
public class TeklifBaglamaYetkisiYokException : Exception
{
    /// <summary>
    /// The message is passed through unchanged so it can be shown to the user as written.
    /// </summary>
    public TeklifBaglamaYetkisiYokException(string mesaj) : base(mesaj) { }
}
