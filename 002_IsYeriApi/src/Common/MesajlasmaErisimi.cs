namespace IsYeriApi.Common;

/// <summary>
/// Bir rolün mesaj alıp alamayacağının tek kararı.
/// </summary>
public static class MesajlasmaErisimi
{
    /// <summary>Mesaj alabilen rollerin scope adları.</summary>
    public static readonly string[] Scopelar =
    [
        "sales:yonetici", "sales:plasiyer", "sales:mudur",
        "sales:depocu", "sales:gelistirici", "sales:kullanici",
    ];

    /// <summary>
    /// Rol adı <c>sales:</c> önekiyle scope'a dönüştürülür (boş rol <c>user</c> sayılır);
    /// scope <see cref="Scopelar"/> içindeyse ya da geliştiriciyse mesaj alınabilir.
    /// Muhasebeci, yönetici scope'u varsa mesaj alabilir.
    /// </summary>
    public static bool MesajAlabilir(string? rol)
    {
        // The role name is used exactly as given, with no trimming or lowercasing. "Plasiyer"
        // therefore becomes "sales:Plasiyer" and does not match.
        var action = "sales:" + (string.IsNullOrWhiteSpace(rol) ? "user" : rol);
        if (action == "sales:gelistirici") { return true; }
        if (System.Array.IndexOf(Scopelar, action) >= 0) { return true; }
        // Accountants are allowed only while the manager scope remains in Scopelar.
        return action == "sales:muhasebeci"
               && System.Array.IndexOf(Scopelar, "sales:yonetici") >= 0;
    }
}
