using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Serialization;

namespace Pelnobex.Launcher;

/// <summary>
/// Una nota de la portada.
/// </summary>
public sealed class Nota
{
    [JsonPropertyName("fecha")]  public long Fecha { get; set; }
    [JsonPropertyName("tipo")]   public string Tipo { get; set; } = "";
    [JsonPropertyName("titulo")] public string Titulo { get; set; } = "";
    [JsonPropertyName("cuerpo")] public string Cuerpo { get; set; } = "";

    /// <summary>La fecha de la nota en un formato corto y legible.</summary>
    public string FechaTexto =>
        Fecha > 0 ? DateTimeOffset.FromUnixTimeSeconds(Fecha).ToLocalTime().ToString("d 'de' MMMM", new CultureInfo("es-MX")) : "";

    /// <summary>Solo muestra el detalle si la nota trae texto aparte del título.</summary>
    public bool TieneCuerpo => !string.IsNullOrWhiteSpace(Cuerpo);
}

/// <summary>
/// Estado del servidor de juego según el puente del launcher.
/// </summary>
public sealed class EstadoServidor
{
    [JsonPropertyName("enLinea")]   public bool EnLinea { get; set; }
    [JsonPropertyName("jugadores")] public int Jugadores { get; set; }
}

/// <summary>
/// Lo que el puente del launcher manda junto, y la portada lo pinta sin pensar
/// en de dónde salió cada cosa.
/// </summary>
public sealed record Portada(
    IReadOnlyList<Nota> Notas,
    EstadoServidor? Servidor);

internal sealed class RespuestaNovedades
{
    /// <summary>
    /// Defaults to an empty list when the key is missing, so Notas is never null when the field is
    /// absent.
    /// </summary>
    [JsonPropertyName("novedades")] public List<Nota> Novedades { get; set; } = new();
    [JsonPropertyName("servidor")]  public EstadoServidor? Servidor { get; set; }
}

/// <summary>
/// Trae las novedades y el estado del servidor del puente del launcher.
/// </summary>
public static class ServicioNovedades
{
    public static async Task<Portada> Traer(HttpClient http, string url, CancellationToken ct = default)
    {
        try
        {
            using var respuesta = await http.GetAsync(url, ct).ConfigureAwait(false);
            // Any non-success status is treated like no data: no notes and unknown server state.
            if (!respuesta.IsSuccessStatusCode) return new Portada(Array.Empty<Nota>(), null);

            var datos = await respuesta.Content.ReadFromJsonAsync<RespuestaNovedades>(ct).ConfigureAwait(false);
            // A JSON body of "null" gives null datos, which becomes an empty list and an unknown
            // server.
            return new Portada(datos?.Novedades ?? new List<Nota>(), datos?.Servidor);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                     or NotSupportedException or System.Text.Json.JsonException)
        {
            return new Portada(Array.Empty<Nota>(), null);
        }
    }
}
