using System;
using System.IO;

namespace LanneFen.Cortana
{
    /// <summary>Enlace del juego con la aplicacion independiente de Cortana instalada en esta PC:
    /// su instalacion deja la configuracion local (root, model, port, threads) en la carpeta de datos
    /// locales del usuario.</summary>
    public static class CortanaGameBridge
    {
        public const string ConfigurationFile = "Cortana-local.json";

        public static string ConfigurationPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cortana", ConfigurationFile);
        }
    }
}
