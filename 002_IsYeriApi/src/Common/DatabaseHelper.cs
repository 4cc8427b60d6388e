namespace IsYeriApi.Common;

public static class DatabaseHelper
{
    /// <summary>Uygulamanın bağlantı dizesi; kurulum bitmediyse (boşsa) <see cref="InvalidOperationException"/>.</summary>
    public static string GetConnectionString(IConfiguration cfg)
    {
        // A whitespace-only value counts as unset, so a blank placeholder fails here instead of
        // reaching a connection.
        var dize = cfg.GetConnectionString("DefaultConnection");
        return string.IsNullOrWhiteSpace(dize)
            ? throw new InvalidOperationException("ConnectionStrings:DefaultConnection boş (kurulum bitmedi).")
            : dize;
    }
}
