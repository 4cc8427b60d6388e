/*
 * Picks which alias from a candidate list should be assigned and returns an AliasKarari holding a
 * decision code, the chosen alias (or null), a boolean and the candidate count. Sec runs a fixed
 * chain of checks, and the first one that applies decides the result. Every comparison goes
 * through Sadelestir, so case, surrounding spaces and a leading "urn:mail:" prefix are ignored.
 */
using System;
using System.Collections.Generic;

namespace IsYeriApi.Common;

public static class AliasSecimi
{
    /// <summary>
    /// The check order is: not a taxpayer, current alias already listed, no candidates, a single
    /// candidate, a match for ayniVknBaskaKart, a unique irsaliye box (EIrsaliye only), a match for
    /// karsiTipAlias (EFatura only), and finally the first candidate.
    /// </summary>
    public static AliasKarari Sec(AliasTipi tip, bool gibMukellefMi, string mevcut,
        IReadOnlyList<string> adaylar, string ayniVknBaskaKart = null,
        string karsiTipAlias = null)
    {
        // A null list is treated as empty, so the Count calls below never see null.
        if (adaylar == null) adaylar = Array.Empty<string>();
        if (!gibMukellefMi) return new AliasKarari(AliasKararKodu.MukellefDegil, null, false, adaylar.Count);
        if (IceriyorMu(adaylar, mevcut))
            return new AliasKarari(AliasKararKodu.Dokunma, null, false, adaylar.Count);
        if (adaylar.Count == 0) return new AliasKarari(AliasKararKodu.AdayYok, null, false, 0);
        // This value is true only when the current alias is non-blank after normalization; for
        // example, "  urn:mail:  " normalizes to "" and gives false.
        bool sonrakiAktif = Sadelestir(mevcut).Length > 0;
        if (adaylar.Count == 1) return new AliasKarari(AliasKararKodu.TekAday, adaylar[0], sonrakiAktif, 1);
        if (IceriyorMu(adaylar, ayniVknBaskaKart))
            return new AliasKarari(AliasKararKodu.DigerKart, Eslesen(adaylar, ayniVknBaskaKart), sonrakiAktif, adaylar.Count);
        if (tip == AliasTipi.EIrsaliye)
        {
            string kutu = null;
            int sayi = 0;
            foreach (var a in adaylar)
                if (Sadelestir(a).Contains(IrsaliyeKutusuImzasi, StringComparison.Ordinal)) { sayi++; kutu = a; }
            if (sayi == 1) return new AliasKarari(AliasKararKodu.IrsaliyeKutusu, kutu, sonrakiAktif, adaylar.Count);
        }
        if (tip == AliasTipi.EFatura && IceriyorMu(adaylar, karsiTipAlias))
            return new AliasKarari(AliasKararKodu.KarsiTip, Eslesen(adaylar, karsiTipAlias), sonrakiAktif, adaylar.Count);
        return new AliasKarari(AliasKararKodu.OtomatikIlk, adaylar[0], sonrakiAktif, adaylar.Count);
    }

    /// <summary>Aday listesinde değerle (sadeleştirilmiş karşılaştırmada) eşleşen asıl kaydı döndürür; eşleşen yoksa ilkini.</summary>
    static string Eslesen(IReadOnlyList<string> adaylar, string deger)
    {
        foreach (var a in adaylar) if (Ayni(a, deger)) return a;
        // Callers reach this only after IceriyorMu succeeded, so the fallback to the first
        // candidate is not expected to be used.
        return adaylar[0];
    }

    static bool Ayni(string a, string b)
    {
        string x = Sadelestir(a), y = Sadelestir(b);
        // An empty normalized value never matches, so two blank strings are not treated as equal.
        return x.Length > 0 && x == y;
    }

    static bool IceriyorMu(IReadOnlyList<string> adaylar, string deger)
    {
        if (Sadelestir(deger).Length == 0) return false;
        foreach (var a in adaylar) if (Ayni(a, deger)) return true;
        return false;
    }

    const string IrsaliyeKutusuImzasi = "irsaliyepk@";
    const string UrnMailOneki = "urn:mail:";

    /// <summary>
    /// For example, " URN:MAIL:Foo@X " becomes "foo@x".
    /// </summary>
    public static string Sadelestir(string deger)
    {
        string s = (deger ?? string.Empty).Trim();
        if (s.StartsWith(UrnMailOneki, StringComparison.OrdinalIgnoreCase))
            s = s.Substring(UrnMailOneki.Length);
        return s.ToLowerInvariant();
    }
}
