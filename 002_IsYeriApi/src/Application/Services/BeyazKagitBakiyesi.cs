/*
 * Subtracts draft amounts from the previous balance on a white-paper pricing sheet by passing them
 * to ProgramBakiyesi.TaslakDus. The record is rebuilt only when that balance changes, and the
 * document overload supplies its own account and cost-centre codes.
 */
using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Beyaz kâğıt belgesindeki önceki bakiyeden taslak tutarları düşer.
/// </summary>
public static class BeyazKagitBakiyesi
{
    public static FiyatlamaKagitDto TaslakDus(
        FiyatlamaKagitDto kagit, string? cariKod, string? srmrkKodu,
        IReadOnlyDictionary<string, decimal> taslaklar)
    {
        var dusulmus = ProgramBakiyesi.TaslakDus(kagit.OncekiBakiye, cariKod, srmrkKodu, taslaklar);
        // When the balance comes back equal, the same instance is returned; otherwise only
        // OncekiBakiye is replaced in a copy.
        return dusulmus == kagit.OncekiBakiye ? kagit : kagit with { OncekiBakiye = dusulmus };
    }

    public static GunlukFiyatDegisimBelgeDto TaslakDus(
        GunlukFiyatDegisimBelgeDto belge, IReadOnlyDictionary<string, decimal> taslaklar)
    {
        var k = belge.Kagit;
        // A document without a sheet has nothing to subtract from, so it is returned untouched.
        if (k is null) return belge;
        return belge with { Kagit = TaslakDus(k, belge.CariKod, belge.SrmrkKodu, taslaklar) };
    }
}
