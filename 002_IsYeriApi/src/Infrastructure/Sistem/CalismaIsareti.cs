namespace IsYeriApi.Infrastructure.Sistem;

// Çalışan API sürecinin diske yazdığı işaret. Düzgün kapanışta silinir; sonraki açılışta
// hâlâ duruyorsa önceki süreç kapanmadan ölmüştür.
public sealed record CalismaIsareti(
    int Pid,
    string? ExeYolu,
    string Surum,
    DateTime BaslangicUtc,
    DateTime SonSinyalUtc,
    DateTime? KapanisBasladiUtc = null,
    string? Istisna = null);
