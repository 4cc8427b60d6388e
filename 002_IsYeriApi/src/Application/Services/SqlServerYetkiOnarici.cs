/*
 * Records holding the outcome of a permission repair: a report per firm before and after, and each
 * grant text with its database and error.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
namespace IsYeriApi.Application.Services
{
    public sealed record GrantSonucu(string Veritabani, string Metin, string Hata);
    public sealed record YetkiOnarimSonucu(
        IReadOnlyList<FirmaYetkiDurumu> Once,
        IReadOnlyList<GrantSonucu> Grantler,
        IReadOnlyList<FirmaYetkiDurumu> Sonra);
    public sealed record FirmaYetkiDurumu(string Firma, MikroYetkiRaporu Rapor);
}
