/*
 * Record holding a read-only list of TaslakBakiyeEtkisi entries alongside a separate AtlananSayisi
 * count.
 */
namespace IsYeriApi.Application.Interfaces;

public sealed record TaslakBakiyeEtkileriSonucu(IReadOnlyList<TaslakBakiyeEtkisi> Etkiler, int AtlananSayisi);
