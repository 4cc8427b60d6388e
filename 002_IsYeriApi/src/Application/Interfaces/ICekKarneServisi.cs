/*
 * Defines the data shapes for cheque-card work: a snapshot of records and marks, a user reference,
 * and an add result.
 */
using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

public sealed record CekKarneVerisi(
    IReadOnlyList<CekKarneKaydi> Karneler,
    IReadOnlyList<CekKarneIsareti> Isaretler);

public sealed record CekKarneKullanici(int? Id, string Adi);

/// <summary>
/// Both parts are nullable, so either may be absent.
/// </summary>
public sealed record CekKarneEkleSonucu(int? Id, CekKarneKaydi? Cakisan);

// APP_CEK_KARNE kurulmamış/yetkisiz.
public sealed class CekKarneTablosuYokException(Exception? ic = null)
    : Exception("APP_CEK_KARNE kurulmamış ya da uygulamanın SQL kullanıcısının yetkisi eksik (sql/cek_karne.sql koşmamış).", ic);
