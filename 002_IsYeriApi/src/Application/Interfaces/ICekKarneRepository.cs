/*
 * Cheque book store: it loads all book data, finds candidate cheques by borrower prefixes, and
 * adds a book. It also marks a leaf by karneId and sira with a durum and an optional note, and
 * deletes a book. The mark and delete calls return bool.
 */
using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

public interface ICekKarneRepository
{
    Task<CekKarneVerisi> VeriGetirAsync(CancellationToken ct = default);
    Task<IReadOnlyList<CekKarneAdayCek>> AdayCekleriGetirAsync(IReadOnlyCollection<string> borcluOnekleri, CancellationToken ct = default);
    Task<CekKarneEkleSonucu> KarneEkleAsync(CekKarneYazim yazim, CekKarneKullanici kullanici, CancellationToken ct = default);
    Task<bool> YaprakIsaretiYazAsync(int karneId, int sira, string durum, string? notu, CekKarneKullanici kullanici, CancellationToken ct = default);
    Task<bool> KarneSilAsync(int karneId, CancellationToken ct = default);
}
