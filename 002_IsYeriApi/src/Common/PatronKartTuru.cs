/*
 * Maps card-type codes to Turkish display headings; Ad returns the heading for a known code and
 * gives any other string back unchanged, so unknown codes still display as themselves.
 */
namespace IsYeriApi.Common;

public static class PatronKartTuru
{
    public const string Kasa = "kasa";
    public const string Banka = "banka";
    public const string BankaKredi = "banka_kredi";
    public const string KrediSozlesmesi = "kredi_sozlesmesi";
    public const string CariKredi = "cari_kredi";
    public const string KrediKarti = "kredi_karti";

    public static string Ad(string tur) => tur switch
    {
        Kasa => "Kasalar",
        Banka => "Banka hesapları",
        BankaKredi => "Kredi hesabı olarak tanımlı banka kartları",
        KrediSozlesmesi => "Kredi sözleşmeleri",
        CariKredi => "Kredi carileri",
        KrediKarti => "Firma kredi kartları",
        _ => tur
    };
}
