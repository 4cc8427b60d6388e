/*
 * Describes a plan to close one numbering gap: the gap number, whether the plan can run, the
 * blocking reason, and the ordered move steps.
 */
namespace IsYeriApi.Common;

public sealed record BoslukPlani(int Bosluk, bool Uygulanabilir, string? Engel, IReadOnlyList<TasimaAdimi> Adimlar);
