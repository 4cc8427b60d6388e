namespace IsYeriApi.Contracts.Fatura;

/// <summary>
/// Bir faturanın GİB gönderim durumu ve gönderim kararı (<c>GET /faturalar/gib/durum</c>).
/// <see cref="Engel"/>, <c>FaturaGonderimEngeli</c> değerinin adıdır.
/// </summary>
public sealed record FaturaGonderimDurumDto(
    string Seri,
    int Sira,
    DateTime? Tarih,
    bool Bulundu,
    bool Efr,
    bool Gonderilebilir,
    string Engel,
    string? Gerekce,
    int? OncekiSira,
    DateTime? OncekiTarih,
    bool OncekiEfr,
    bool GibNoVar,
    bool OncekiGibNoVar,
    bool KuyrukAktif,
    string? KuyrukDurum,
    int? KuyrukDenemeSayisi,
    string? KuyrukSonHata,
    bool GibNoTutmuyor);

/// <summary>
/// GİB'e gönderimin sonucu. <see cref="Belirsiz"/> ise belge gitmiş olabilir; yeniden gönderilmez.
/// </summary>
public sealed record FaturaGonderSonucDto(
    string Seri,
    int Sira,
    bool Gonderildi,
    bool Belirsiz,
    bool Baglandi,
    string? GibNo,
    string Mesaj);
