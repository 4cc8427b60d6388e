namespace IsYeriApi.Common;

/// <summary>Askı kapısının bir istek için kararı.</summary>
public enum AskiKarari
{
    Gec,
    UyariBasligiEkle,
    SaltOkunur403,
    Aski503,
}
