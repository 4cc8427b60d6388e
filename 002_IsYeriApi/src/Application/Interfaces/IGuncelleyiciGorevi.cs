namespace IsYeriApi.Application.Interfaces;

/// <summary>Otomatik güncelleyicinin zamanlanmış görevi: durumunu okur, elle başlatır.</summary>
public interface IGuncelleyiciGorevi
{
    GuncelleyiciGorevBilgisi Oku();

    /// <summary>Görevi hemen koşturur; başlatılamazsa <see cref="InvalidOperationException"/>.</summary>
    void Baslat();
}
