/*
 * Write outcome: a status plus an optional current value, null by default.
 */
using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

public sealed record CariNotYazSonuc(CariNotYazDurumu Durum, string? Mevcut = null);
