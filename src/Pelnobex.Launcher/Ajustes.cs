/*
 * Loads launcher settings from a JSON file beside the executable. A fresh default instance is
 * returned when the file is missing, when it deserializes to null, or when reading fails with an
 * I/O, JSON or access error. Any other exception type still propagates to the caller.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelnobex.Launcher;

/// <summary>
/// Lee el archivo <c>launcher.json</c> junto al ejecutable. Si no existe o no se
/// puede leer, usa los valores por defecto.
/// </summary>
public sealed class Ajustes
{
    [JsonPropertyName("manifiesto")] public string Manifiesto { get; set; } = "http://localhost:8080/cliente/manifiesto.json";
    [JsonPropertyName("novedades")]  public string Novedades { get; set; } = "http://localhost:8080/otl_launcher.php";
    [JsonPropertyName("sitio")]        public string Sitio { get; set; } = "http://localhost:8080/";
    /// <summary>
    /// Blank by default. App treats a blank or whitespace value as a request for the default
    /// install paths.
    /// </summary>
    [JsonPropertyName("instalacion")]  public string Instalacion { get; set; } = "";

    public static Ajustes Cargar(string carpetaDelExe)
    {
        var ruta = Path.Combine(carpetaDelExe, "launcher.json");
        try
        {
            if (!File.Exists(ruta)) return new Ajustes();
            var texto = File.ReadAllText(ruta);
            return JsonSerializer.Deserialize<Ajustes>(texto) ?? new Ajustes();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Ajustes();
        }
    }
}
