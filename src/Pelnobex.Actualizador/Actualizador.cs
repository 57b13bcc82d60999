using System.Text.Json;

namespace Pelnobex.Actualizador;

/// <summary>
/// Lo que hay que hacer para dejar el cliente igual al manifiesto: los
/// archivos a bajar y los que sobran.
/// </summary>
public sealed record PlanActualizacion(
    Manifiesto Manifiesto,
    Estado Estado,
    IReadOnlyList<ArchivoManifiesto> Descargas,
    IReadOnlyList<string> Sobrantes)
{
    public bool HayTrabajo => Descargas.Count > 0 || Sobrantes.Count > 0 || Estado.VersionAplicada != Manifiesto.Version;
}

/// <summary>
/// Un archivo bajado que no se pudo poner en su lugar; el mensaje se le
/// muestra al usuario.
/// </summary>
public sealed class AplicacionFallidaException : Exception
{
    public AplicacionFallidaException(string mensaje, Exception? causa) : base(mensaje, causa) { }
}

/// <summary>
/// El ciclo de actualizacion y reparacion: lee el manifiesto, compara lo
/// instalado con lo anotado en <c>estado.json</c> y con las huellas, baja lo
/// que falta y lo pone en su lugar.
/// </summary>
public sealed class Actualizador
{
    static readonly JsonSerializerOptions OpcionesManifiesto = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    HttpClient _http;
    Uri _manifiesto;
    Rutas _rutas;
    IRegistro _registro;
    readonly AlmacenEstado _almacen;
    readonly Descargador _descargador;

    public Actualizador(HttpClient http, Uri manifiesto, Rutas rutas, IRegistro registro)
    {
        _http = http;
        _manifiesto = manifiesto;
        _rutas = rutas;
        _registro = registro;
        _almacen = new AlmacenEstado(rutas.Estado, registro);
        _descargador = new Descargador(http, rutas, registro);
    }

    /// <summary>
    /// Arma el plan. En modo normal, una copia cuyo largo y ultima escritura
    /// coinciden con lo anotado para la huella del manifiesto se da por buena
    /// sin leerla; en modo reparar se leen todas.
    /// </summary>
    public async Task<PlanActualizacion> Comprobar(bool modoReparar, CancellationToken ct)
    {
        Manifiesto manifiesto = await LeerManifiesto(ct).ConfigureAwait(false);
        Estado estado = _almacen.Cargar();
        List<ArchivoManifiesto> descargas = new List<ArchivoManifiesto>();

        foreach (ArchivoManifiesto archivo in manifiesto.Archivos)
        {
            FileInfo info = new FileInfo(RutaEnCliente(archivo.Ruta));

            if (!info.Exists || info.Length != archivo.Bytes)
            {
                descargas.Add(archivo);
                continue;
            }

            HuellaGuardada? anotada = estado.Buscar(archivo.Ruta);
            if (!modoReparar && anotada != null && anotada.Bytes == info.Length
                && anotada.EscrituraUtc == info.LastWriteTimeUtc && Huella.Coinciden(anotada.Sha256, archivo.Sha256))
                continue;

            string huella = await Huella.DeArchivo(info.FullName, ct).ConfigureAwait(false);
            if (Huella.Coinciden(huella, archivo.Sha256))
                estado.Anotar(archivo.Ruta, info, archivo.Sha256);
            else
                descargas.Add(archivo);
        }

        IReadOnlyList<string> sobrantes = manifiesto.BorrarSobrantes
            ? estado.Sobrantes(manifiesto.Archivos.Select(a => a.Ruta))
            : Array.Empty<string>();

        // Lo revisado queda anotado aunque no haya nada que aplicar.
        _almacen.Guardar(estado);

        _registro.Info($"Version {manifiesto.Version}: {descargas.Count} archivos a bajar, {sobrantes.Count} sobrantes.");
        return new PlanActualizacion(manifiesto, estado, descargas, sobrantes);
    }

    /// <summary>
    /// Baja todo lo del plan a preparacion y recien entonces lo pone en el
    /// cliente: un corte a mitad de la descarga no deja el cliente a medias.
    /// </summary>
    public async Task Aplicar(PlanActualizacion plan, IProgress<ProgresoDescarga>? avance, CancellationToken ct)
    {
        long totalGeneral = plan.Descargas.Sum(a => a.Bytes);
        long hechos = 0;
        List<(ArchivoManifiesto Archivo, string Temporal)> preparados = new();

        foreach (ArchivoManifiesto archivo in plan.Descargas)
        {
            IProgress<ProgresoDescarga>? deEste = avance is null ? null : new AvanceDelPlan(avance, hechos, totalGeneral);
            string temporal = await _descargador.Obtener(plan.Manifiesto.BaseArchivos, archivo, deEste, ct).ConfigureAwait(false);
            preparados.Add((archivo, temporal));

            // Un temporal que ya estaba completo no informa nada al bajarse.
            hechos += archivo.Bytes;
            avance?.Report(new ProgresoDescarga(archivo.Ruta, archivo.Bytes, archivo.Bytes, hechos, totalGeneral, 0));
        }

        // Dos rutas con la misma huella comparten el temporal: la segunda se
        // copia de la primera ya puesta.
        Dictionary<string, string> puestos = new Dictionary<string, string>();

        foreach ((ArchivoManifiesto archivo, string temporal) in preparados)
        {
            string destino = RutaEnCliente(archivo.Ruta);

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

                if (puestos.TryGetValue(temporal, out string? anterior))
                    File.Copy(anterior, destino, overwrite: true);
                else
                    File.Move(temporal, destino, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _registro.Error($"No se pudo poner '{archivo.Ruta}' en su lugar", e);
                throw new AplicacionFallidaException(
                    $"No se pudo reemplazar '{archivo.Ruta}'. Cierra el juego si esta abierto y vuelve a intentar.", e);
            }

            puestos[temporal] = destino;
            plan.Estado.Anotar(archivo.Ruta, new FileInfo(destino), archivo.Sha256);
        }

        foreach (string ruta in plan.Sobrantes)
        {
            try
            {
                string sobrante = RutaEnCliente(ruta);
                if (File.Exists(sobrante)) File.Delete(sobrante);
                plan.Estado.Olvidar(ruta);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Queda anotado: se vuelve a intentar en la proxima corrida.
                _registro.Aviso($"No se pudo borrar el sobrante '{ruta}': {e.Message}");
            }
        }

        plan.Estado.VersionAplicada = plan.Manifiesto.Version;
        _almacen.Guardar(plan.Estado);
        _registro.Info($"Aplicada la version {plan.Manifiesto.Version} ({plan.Manifiesto.Etiqueta}).");
    }

    /// <summary>
    /// La ruta completa del ejecutable del cliente.
    /// </summary>
    public string RutaDelEjecutable(Manifiesto manifiesto)
        => RutaEnCliente(manifiesto.Ejecutable);

    string RutaEnCliente(string ruta)
        => Path.Combine(_rutas.Cliente, ruta);

    async Task<Manifiesto> LeerManifiesto(CancellationToken ct)
    {
        using HttpResponseMessage respuesta = await _http.GetAsync(_manifiesto, ct).ConfigureAwait(false);
        respuesta.EnsureSuccessStatusCode();

        Manifiesto? manifiesto;
        try
        {
            using Stream flujo = await respuesta.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            manifiesto = await JsonSerializer.DeserializeAsync<Manifiesto>(flujo, OpcionesManifiesto, ct).ConfigureAwait(false);
        }
        catch (JsonException e)
        {
            throw new ManifiestoInvalidoException($"El manifiesto de {_manifiesto} no se pudo leer: {e.Message}");
        }

        if (manifiesto is null)
            throw new ManifiestoInvalidoException($"El manifiesto de {_manifiesto} esta vacio.");

        foreach (ArchivoManifiesto archivo in manifiesto.Archivos)
        {
            if (archivo is null || !Huella.EsValida(archivo.Sha256) || archivo.Bytes < 0)
                throw new ManifiestoInvalidoException($"El manifiesto de {_manifiesto} trae un archivo invalido: {archivo?.Ruta}.");
        }

        // Una base relativa se toma desde la URL del manifiesto.
        return manifiesto with { BaseArchivos = new Uri(_manifiesto, manifiesto.BaseArchivos) };
    }

    /// <summary>
    /// Lleva el avance de un archivo a la cuenta del plan entero.
    /// </summary>
    sealed class AvanceDelPlan(IProgress<ProgresoDescarga> destino, long previos, long totalGeneral) : IProgress<ProgresoDescarga>
    {
        public void Report(ProgresoDescarga p)
            => destino.Report(p with { BytesEnTotal = previos + p.BytesEnArchivo, TotalGeneral = totalGeneral });
    }
}
