using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// Reserva de nombres de piloto en este equipo: cada cuenta de Google que juega aquí guarda su nombre, y ningún otro
/// piloto local ni ningún piloto de la IA puede usarlo. El nombre elegido queda guardado para la próxima sesión.
/// </summary>
public static class LocalPilotNames
{
    public const int MinLength = 3, MaxLength = 20;
    const string RegistryKey = "Lanratix.PilotNames", NameKey = "Lanratix.PilotName";
    // Los pilotos de la IA llevan estos nombres en cada partida.
    static readonly string[] AiPilots = { "Tigre", "Pantera", "Perro Feroz", "El Comelon", "Cobra", "Centella", "Lobo", "Jaguar", "Titan", "Halcon" };

    [Serializable] class Registry { public List<Reservation> names = new List<Reservation>(); }
    [Serializable] class Reservation { public string name, account; }

    public static bool TryReserve(string requested, out string reserved, out string error)
    {
        reserved = Clean(requested);
        if (reserved.Length == 0) { error = "Escribe un nombre de piloto."; return false; }
        if (reserved.Length < MinLength || reserved.Length > MaxLength) { error = "El nombre debe tener de " + MinLength + " a " + MaxLength + " caracteres."; return false; }
        foreach (char c in reserved)
            if (!char.IsLetterOrDigit(c) && c != ' ' && c != '-' && c != '_' && c != '.') { error = "Usa solo letras, números, espacios, guiones y puntos."; return false; }
        string key = Key(reserved);
        foreach (string ai in AiPilots) if (Key(ai) == key) { error = "Ese nombre ya está en uso. Elige otro."; return false; }
        string account = GoogleAccountMenu.Instance?.User?.id ?? "local";
        var registry = Load();
        foreach (var item in registry.names)
            if (item.account != account && Key(item.name) == key) { error = "Ese nombre ya está en uso. Elige otro."; return false; }
        registry.names.RemoveAll(item => item.account == account);
        registry.names.Add(new Reservation { name = reserved, account = account });
        PlayerPrefs.SetString(RegistryKey, JsonUtility.ToJson(registry));
        PlayerPrefs.SetString(NameKey, reserved);
        PlayerPrefs.Save();
        error = "";
        return true;
    }

    static Registry Load()
    {
        string json = PlayerPrefs.GetString(RegistryKey, "");
        Registry registry = null;
        if (!string.IsNullOrEmpty(json)) try { registry = JsonUtility.FromJson<Registry>(json); } catch (ArgumentException) { }
        if (registry == null) registry = new Registry();
        if (registry.names == null) registry.names = new List<Reservation>();
        return registry;
    }

    static string Clean(string value)
    {
        if (value == null) return "";
        var text = new StringBuilder();
        foreach (char c in value.Trim())
            if (!char.IsWhiteSpace(c)) text.Append(c);
            else if (text.Length > 0 && text[text.Length - 1] != ' ') text.Append(' ');
        return text.ToString();
    }

    // Sin distinguir mayúsculas ni tildes: "Halcón" y "halcon" son el mismo nombre.
    static string Key(string name)
    {
        var text = new StringBuilder();
        foreach (char c in name.ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) text.Append(c);
        return text.ToString();
    }
}
