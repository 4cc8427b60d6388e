namespace IsYeriApi.Application.Interfaces;

public interface ISistemUyariAliciRepository
{
    /// <summary>
    /// Returns the SistemUyariAlicisi list selected by the given role names.
    /// </summary>
    Task<IReadOnlyList<SistemUyariAlicisi>> AlicilarAsync(IReadOnlyCollection<string> roller, CancellationToken ct = default);
}
