using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelnobex.Actualizador;

/// <summary>
/// Lo anotado de una copia instalada: su largo, su ultima escritura y su huella.
/// </summary>
public sealed record HuellaGuardada(long Bytes, DateTime EscrituraUtc, string Sha256);

/// <summary>
/// Lo que sabemos de lo que hay instalado, guardado en <c>estado.json</c>
/// entre corrida y corrida.
/// </summary>
public sealed class Estado
{
    [JsonPropertyName("versionAplicada")]
    public int VersionAplicada { get; set; }

    [JsonPropertyName("huellas")]
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, HuellaGuardada> Huellas { get; set; }
        = new Dictionary<string, HuellaGuardada>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lo anotado de la copia vigente de <paramref name="ruta"/>, o null si no
    /// hay nada anotado.
    /// </summary>
    public HuellaGuardada? Buscar(string ruta)
        => Huellas.TryGetValue(ruta, out var h) ? h : null;

    /// <summary>
    /// Anota una copia vigente que ya revisamos nosotros.
    /// </summary>
    public void Anotar(string ruta, FileInfo info, string sha256)
        => Huellas[ruta] = new HuellaGuardada(info.Length, info.LastWriteTimeUtc, sha256);

    /// <summary>
    /// Borra lo anotado de <paramref name="ruta"/>.
    /// </summary>
    public void Olvidar(string ruta)
        => Huellas.Remove(ruta);

    /// <summary>
    /// De <see cref="Huellas"/>, las rutas que el manifiesto ya no menciona,
    /// ordenadas.
    /// </summary>
    public IReadOnlyList<string> Sobrantes(IEnumerable<string> rutasDelManifiesto)
    {
        // This uses the same case-insensitive comparison as Huellas, so that a difference in case
        // alone does not report a file as left over.
        var vigentes = new HashSet<string>(rutasDelManifiesto, StringComparer.OrdinalIgnoreCase);

        return Huellas.Keys
            .Where(r => !vigentes.Contains(r))
            .OrderBy(r => r, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

public sealed class AlmacenEstado
{
    static readonly JsonSerializerOptions Opciones = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    string _archivo;
    IRegistro _registro;

    public AlmacenEstado(string archivo, IRegistro registro)
    {
        _archivo = archivo;
        _registro = registro;
    }

    /// <summary>
    /// Lee <c>estado.json</c>. Ausente o irrecuperable: devuelve un estado
    /// vacio. Eso no es un fallo: es la primera corrida en esta maquina o un
    /// archivo danado, y el costo es apenas reverificar lo instalado.
    /// </summary>
    public Estado Cargar()
    {
        try
        {
            // A missing file is the normal case on the first run and is not logged as a warning.
            if (!File.Exists(_archivo)) return new Estado();

            string json = File.ReadAllText(_archivo);

            // A JSON 'null' deserializes to null, and that is also treated as an empty state.
            return JsonSerializer.Deserialize<Estado>(json, Opciones) ?? new Estado();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            _registro.Aviso("No se pudo leer estado.json, se empieza de cero: " + e.Message);
            return new Estado();
        }
    }

    public void Guardar(Estado estado)
    {
        // The file is written to a side file and then moved over the real one, so a cut partway
        // through leaves the previous estado.json intact.
        string temporal = _archivo + ".tmp";

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_archivo)!);

            File.WriteAllText(temporal, JsonSerializer.Serialize(estado, Opciones));
            File.Move(temporal, _archivo, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Failing to save is only logged. The next run will fall back to an empty or stale
            // state and verify the files again.
            _registro.Error("No se pudo guardar estado.json", e);
            TryBorrar(temporal);
        }
    }

    /// <summary>
    /// Every error is swallowed because this runs during error handling and must not hide the
    /// original fault.
    /// </summary>
    static void TryBorrar(string ruta)
    {
        try
        {
            File.Delete(ruta);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
