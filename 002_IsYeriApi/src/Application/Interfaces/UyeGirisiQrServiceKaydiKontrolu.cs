/*
 * Immutable record pairs the Var flag with an image path string.
 */
namespace IsYeriApi.Application.Interfaces;

public sealed record ServisKaydiBilgisi (
    bool Var,
    string ImagePath);
