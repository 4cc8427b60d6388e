namespace IsYeriApi.Common;

/// <summary>AliasSecimi.Sec kararının hangi adımda verildiği.</summary>
public enum AliasKararKodu
{
    MukellefDegil,
    Dokunma,
    AdayYok,
    TekAday,
    DigerKart,
    IrsaliyeKutusu,
    KarsiTip,
    OtomatikIlk,
}
