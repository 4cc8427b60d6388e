namespace IsYeriApi.Common;

/// <summary>
/// Veritabanı kilidine çözüm üretenin sonucu. dbo.APP_KilitCoz (sql/kilit_cozucu.sql)
/// çağrıldığında ne olduğunu taşır.
/// </summary>
public sealed record KilitCozumu(
    string  Karar,                       // aşağıdaki sabitlerden biri
    int?    HedefSpid      = null,
    string? HedefProgram   = null,
    int?    BostaSn        = null,
    int?    BloklananAdet  = null,
    int?    EnUzunBeklemeSn= null,
    string? KilitliTablolar= null,
    string? BloklananLoginler = null,
    string? Sonuc          = null,       // çözücünün OLMUŞ olanı anlatan alanı (Özet'te öncelik)
    string? Sinif          = null,
    int?    TranAcikSn     = null,
    int?    TranLogKayit   = null)
{
    /// <summary>
    /// Çözücünün döndürebileceği kararlar.
    /// </summary>
    public const string KararOlduruldu  = "OLDURULDU";
    /// <summary>
    /// Each constant is compared with the Karar string, so it has to match what dbo.APP_KilitCoz
    /// returns exactly, including letter case.
    /// </summary>
    public const string KararHedefYok   = "HEDEF_YOK";
    public const string KararKapali     = "KAPALI";
    public const string KararTavan      = "TAVAN";
    public const string KararHata       = "HATA";
    public const string KararVazgecildi = "VAZGECILDI";
    public const string KararKuruluDegil = "KURULU_DEGIL";

    /// <summary>
    /// Çözücünün kendisi YOK ya da EXECUTE yetkisi verilmemiş.
    /// </summary>
    public static KilitCozumu KuruluDegil { get; } = new(
        Karar: "KURULU_DEGIL",
        Sonuc: "dbo.APP_KilitCoz yok ya da EXECUTE yetkisi verilmemiş — sql/kilit_cozucu.sql koşmalı.");

    /// <summary>
    /// This is true only for OLDURULDU. Every other decision, HATA among them, counts as not
    /// killed.
    /// </summary>
    public bool Oldurdu => Karar == KararOlduruldu;

    /// <summary>
    /// Günlüğe düşecek tek cümle. Çözücünün kendi olup bitenini (Sonuc) öncelikle;
    /// yoksa kararı döner.
    /// </summary>
    public string Ozet => Sonuc ?? Karar;
}

/// <summary>
/// Kilit ölçümü: NOLOCK'lu ve NOLOCK'suz okuma süreleri, bloklanıp bloklanmadığı.
/// </summary>
public sealed record KilitOlcumu(
    bool    Bloklandi,
    int     NolockMs,
    int     NolocksuzMs,
    string? Bloklayan = null,
    string? Tablo     = null)
{
    /// <summary>Ölçülemediğinde dönen değer: iki süre de -1.</summary>
    public static KilitOlcumu Olculemedi { get; } = new(false, -1, -1);

    /// <summary>
    /// Olculemedi sets both times to -1, so this is false for it. Any real measurement with zero or
    /// more milliseconds counts as valid.
    /// </summary>
    public bool Gecerli => NolockMs >= 0 && NolocksuzMs >= 0;
}
