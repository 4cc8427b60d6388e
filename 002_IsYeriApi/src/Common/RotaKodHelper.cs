namespace IsYeriApi.Common;

/// <summary>
/// Yol parçasındaki cari/stok kodunu çözer: yönlendirme %2F gibi kodlanmış karakterleri açmadığı için
/// "120.01%2F5" gibi bir kod burada "120.01/5" olur.
/// </summary>
public static class RotaKodHelper
{
    public static string Coz(string kod) => Uri.UnescapeDataString(kod ?? string.Empty);
}
