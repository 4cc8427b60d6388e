/*
 * Defines domain exceptions for portal account operations. Each one carries the data a handler
 * needs beyond the message: the existing accounts, the conflicting base name with a suggested
 * alternative, or a code.
 */
using IsYeriApi.Contracts.PortalHesap;

namespace IsYeriApi.Common;

/// <summary>
/// Carries the accounts that already exist for the customer record, exactly as the thrower passes
/// them.
/// </summary>
public class PortalHesapVarException : Exception
{
    public PortalHesapVarException(IReadOnlyList<PortalHesapOzetDto> mevcutHesaplar)
        : base("Bu cariye ait Portal hesabı zaten var.")
    {
        MevcutHesaplar = mevcutHesaplar;
    }

    public IReadOnlyList<PortalHesapOzetDto> MevcutHesaplar { get; }
}

/// <summary>
/// Taban is the requested base name that collides with a staff account, and Oneri is the suggested
/// replacement; the message repeats both.
/// </summary>
public class PortalHesapAdiCakismaException : Exception
{
    public PortalHesapAdiCakismaException(string taban, string oneri)
        : base("'" + taban + "' bir personel hesabıyla çakışıyor; '" + oneri + "' önerilir.")
    {
        Taban = taban;
        Oneri = oneri;
    }

    public string Taban { get; }
    public string Oneri { get; }
}

/// <summary>
/// Holds only the suggested name, and the message text is fixed.
/// </summary>
public class PortalHesapAdUyumsuzException : Exception
{
    public PortalHesapAdUyumsuzException(string oneri)
        : base("Girdiğiniz kullanıcı adı bu carinin ünvanıyla bağdaşmıyor.")
    {
        Oneri = oneri;
    }

    public string Oneri { get; }
}

public class PortalHesapAdiUretilemediException : Exception
{
    public PortalHesapAdiUretilemediException(string taban)
        : base("'" + taban + "' için boş bir Portal kullanıcı adı bulunamadı.")
    {
        Taban = taban;
    }

    public string Taban { get; }
}

public class PortalHesapBulunamadiException : Exception
{
    public PortalHesapBulunamadiException()
        : base("Portal hesabı bulunamadı.")
    {
    }
}

/// <summary>
/// The thrower supplies both Kod and the message, and Kod is kept apart from the text; the Srmrk
/// variant below does the same.
/// </summary>
public class PortalTaksitTavaniGecersizException : Exception
{
    public PortalTaksitTavaniGecersizException(string kod, string mesaj)
        : base(mesaj)
    {
        Kod = kod;
    }

    public string Kod { get; }
}

public class PortalHesapSrmrkGecersizException : Exception
{
    public PortalHesapSrmrkGecersizException(string kod, string mesaj)
        : base(mesaj)
    {
        Kod = kod;
    }

    public string Kod { get; }
}
