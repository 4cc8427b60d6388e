namespace IsYeriApi.Application.Interfaces;

// Kasıtlı süreç sonlandırmasının "son nefes" kanıt özeti (kara kutu).
public sealed record SurecOlumKaniti(
    DateTime? ZamanUtc, string? IstisnaKodu, string? Modul, uint? CikisKodu, string? NetMetni);
