using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Kuveyt Türk Sanal POS istemcisi (3D Secure).
/// </summary>
public interface IKuveytTurkClient
{
    /// <summary>
    /// Starts the 3D Secure flow with the bank; the returned result carries what the browser needs
    /// to continue to the bank's verification page.
    /// </summary>
    Task<KuveytTurk3dBaslatSonuc> Initiate3dAsync(KuveytTurk3dIstek istek, CancellationToken ct = default);

    /// <summary>
    /// Bankadan donen form POST'unu okur.
    /// </summary>
    KuveytTurkAuthCevap AuthCevabiOku(IReadOnlyDictionary<string, string> formData);

    /// <summary>
    /// Checks the hash on the bank's auth reply against the merchant credentials; the reply should
    /// only be trusted when this returns true.
    /// </summary>
    bool AuthHashDogru(KuveytTurkAuthCevap cevap, KuveytTurkKimlik kimlik);

    /// <summary>
    /// Provision is the step that actually takes the payment after a successful 3D auth.
    /// </summary>
    Task<KuveytTurkProvizyonSonuc> ProvizyonAsync(KuveytTurkProvizyonIstek istek, CancellationToken ct = default);

    /// <summary>
    /// Cancel and refund share one call and reply with the NestPay response shape.
    /// </summary>
    Task<NestPayCevap> IptalIadeAsync(KuveytTurkIptalIadeIstek istek, CancellationToken ct = default);
}
