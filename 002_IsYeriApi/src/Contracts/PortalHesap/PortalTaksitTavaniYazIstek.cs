namespace IsYeriApi.Contracts.PortalHesap;

/// <summary>Bir bankanın taksit tavanı tanımı kaydetme isteği.</summary>
public sealed record PortalTaksitTavaniYazIstek(string BankaKodu = null, bool Tanimli = true, int MaxTaksit = 0, bool Suresiz = false);
