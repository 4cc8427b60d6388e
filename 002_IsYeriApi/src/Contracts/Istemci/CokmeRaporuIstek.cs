namespace IsYeriApi.Contracts.Istemci;

/// <summary>Masaüstü istemcinin çöktüğünde gönderdiği rapor; her alan boş gelebilir.</summary>
public sealed record CokmeRaporuIstek(
    string? Surum,
    string? Kullanici,
    string? Makine,
    int? Pid,
    string? BaslangicUtc,
    string? IsletimSistemi,
    string? GunlukKuyrugu);
