namespace IsYeriApi.Common;

/// <summary>
/// Bir uygulama tablosunun hangi şemaya kurulduğu: firma veritabanına mı, çok firmalı
/// kurulumda bütün firmaların paylaştığı ortak veritabanına mı.
/// </summary>
public enum TabloKapsami
{
    Firma,
    Ortak,
}
