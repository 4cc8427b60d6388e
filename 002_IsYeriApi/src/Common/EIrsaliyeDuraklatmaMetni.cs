/*
 * Constant title, push type and data key for the queue-pause push, plus a builder that normalizes
 * its body text.
 */
namespace IsYeriApi.Common;

/// <summary>e-İrsaliye kuyruğunun <b>duraklatıldığını söyleyen push'un metni.</b></summary>
public static class EIrsaliyeDuraklatmaMetni
{
    public const string Baslik = "e-İrsaliye kuyruğu durdu";
    public const string PushTipi = "eirsaliye_duraklatma";
    public const string VeriAnahtariNeden = "neden";

    private const int GovdeSini = 300;

    public static string Govde(string neden)
    {
        // Splitting on a null separator breaks on any whitespace, so runs of spaces, tabs or
        // newlines collapse into single spaces.
        var govde = string.Join(' ', (neden ?? string.Empty).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        if (govde.Length == 0)
            return "Gönderim kuyruğu duraklatıldı; nedeni yazılmadı. Sistem Nabzı'ndan bakın.";
        // Keeps 299 characters plus an ellipsis, so the result never exceeds 300 characters.
        if (govde.Length > GovdeSini)
            return govde[..(GovdeSini - 1)].TrimEnd() + "…";
        return govde;
    }
}
