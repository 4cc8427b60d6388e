/*
 * Two exceptions that carry the missing setting's key through IAyarEksikHatasi, so
 * AyarEksikligi.Logla can report each one once. One derives from GecersizTeklifException and the
 * other from ArgumentException, which lets each be handled like the rejections of its own kind.
 */
using System;

namespace IsYeriApi.Common;

public sealed class TeklifAyarEksikException : GecersizTeklifException, IAyarEksikHatasi
{
    public TeklifAyarEksikException(string anahtar, string mesaj) : base(mesaj) { Anahtar = anahtar; }
    public string Anahtar { get; }
}

public sealed class MakbuzAyarEksikException : ArgumentException, IAyarEksikHatasi
{
    public MakbuzAyarEksikException(string anahtar, string mesaj) : base(mesaj) { Anahtar = anahtar; }
    public string Anahtar { get; }
}
