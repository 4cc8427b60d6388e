namespace IsYeriApi.Security;

/// <summary>Token kapsamları: personel "sales:&lt;rol&gt;", portal müşterisi "customer:self".</summary>
public static class AuthScope
{
    /// <summary>
    /// Staff scopes are "sales:" plus a role; a new role needs its own constant in this form.
    /// </summary>
    public const string SalesYonetici = "sales:yonetici";
    public const string SalesGelistirici = "sales:gelistirici";
    public const string SalesMuhasebeci = "sales:muhasebeci";
    public const string SalesMudur = "sales:mudur";
    public const string SalesPlasiyer = "sales:plasiyer";
    public const string SalesDepocu = "sales:depocu";
    public const string CustomerSelf = "customer:self";
}
