namespace IsYeriApi.Common;

/// <summary>
/// Tünel programını elle başlatma/durdurma komutu: açıklama ve komut metni.
/// </summary>
public sealed record TunelElleKomut(string Aciklama, string Komut);
