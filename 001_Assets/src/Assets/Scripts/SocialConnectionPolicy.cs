using System;
using UnityEngine;

// Dirección y reintentos del servidor de chat y emparejamiento (HangarGeneralChat).
public static class SocialConnectionPolicy
{
    // Revisa la dirección guardada: se acepta http(s)://host[:puerto] sin usuario ni ruta.
    // Una dirección escrita sin esquema se completa con http://. Lo demás queda tal cual,
    // y el chat pide entonces escribir una dirección válida.
    public static string Address(string saved)
    {
        string address=saved?.Trim()??"";
        if(address.Length>0&&address.IndexOf("://",StringComparison.Ordinal)<0)address="http://"+address;
        if(!Uri.TryCreate(address,UriKind.Absolute,out Uri uri)||
            uri.Scheme!=Uri.UriSchemeHttp&&uri.Scheme!=Uri.UriSchemeHttps||
            !string.IsNullOrEmpty(uri.UserInfo)||uri.PathAndQuery!="/"&&uri.PathAndQuery.Length>0||
            string.IsNullOrEmpty(uri.Host))return saved?.Trim()??"";
        return uri.GetLeftPart(UriPartial.Authority);
    }

    // Espera tras fallos seguidos (1..4): 2, 4, 8 y 12 segundos.
    public static float RetrySeconds(int failures)
    {
        failures=Mathf.Clamp(failures,1,4);
        return failures==4?12f:Mathf.Pow(2f,failures);
    }
}
