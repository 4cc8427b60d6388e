namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Per-user rate limiting keyed by a bucket and an identity.
/// </summary>
public interface IKullaniciHizLimiti
{
    // Kova + kimlik bazinda hiz limiti karari.
    HizLimitiKarari Dene(string kova, string kimlik, int varsayilanLimit);
}
