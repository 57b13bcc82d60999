using System.Net;
using System.Net.Http.Headers;

namespace Pelnobex.Actualizador;

/// <summary>
/// Baja cada archivo del manifiesto a su temporal de preparacion, retomando
/// donde quedo si el corte lo permite y verificando la huella al terminar.
///
/// La huella del manifiesto, y nada mas, decide si un archivo esta bien.
/// Asi la integridad no depende del servidor ni del formato del disco.
/// </summary>
public sealed class Descargador
{
    HttpClient _http;
    Rutas _rutas;
    IRegistro _registro;
    readonly OpcionesDescarga _opciones;

    public Descargador(HttpClient http, Rutas rutas, IRegistro registro, OpcionesDescarga? opciones = null)
    {
        _http = http;
        _rutas = rutas;
        _registro = registro;
        _opciones = opciones ?? new OpcionesDescarga();
    }

    /// <summary>
    /// Deja en disco la copia buena de un archivo y devuelve su ruta dentro de
    /// preparacion.
    ///
    /// Si ese archivo ya esta alli de una descarga anterior y su huella
    /// coincide, se devuelve de inmediato: no hay nada que hacer. Es lo que
    /// vuelve barata a la segunda pasada cuando la primera se corto.
    ///
    /// La descarga reanuda solo si tenemos el comienzo intacto: lo que sobra
    /// se descarta, y si el servidor no atiende el Range se empieza de cero.
    /// </summary>
    public async Task<string> Obtener(Uri baseArchivos, ArchivoManifiesto archivo, IProgress<ProgresoDescarga>? progreso, CancellationToken ct)
    {
        // The temporary file is named by the expected hash, so a partial download from an earlier
        // run is found again under the same name and resumed.
        string temporal = _rutas.EnPreparacion(archivo.Sha256);

        Uri url = ConstruirUrl(baseArchivos, archivo.Ruta);

        Exception? ultimoFallo = null;

        // A bad hash does not throw. It records the failure and lets the loop continue, so it uses
        // up attempts just like a network fault.
        for (int intento = 1; intento <= _opciones.MaxIntentos; intento++)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                await Traer(url, archivo, temporal, progreso, ct).ConfigureAwait(false);

                string huella = await Huella.DeArchivo(temporal, ct).ConfigureAwait(false);
                if (Huella.Coinciden(huella, archivo.Sha256))
                    return temporal;

                _registro.Aviso($"Huella incorrecta en '{archivo.Ruta}' (intento {intento}): se esperaba {archivo.Sha256}, salio {huella}.");
                Borrar(temporal);
                ultimoFallo = new DescargaFallidaException($"La huella de '{archivo.Ruta}' no coincide.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;  // que la corte lo decida a mas alto nivel: no es un fallo a reintentar
            }
            catch (Exception e) when (EsReintentable(e))
            {
                _registro.Aviso($"Fallo bajando '{archivo.Ruta}' (intento {intento}): {e.Message}");
                ultimoFallo = e;
            }
            catch (HttpRequestException e)
            {
                // 404, 403: no va a aparecer de la nada. O el manifiesto se
                // adelanto a lo publicado, o nadie abrio el archivo. Las dos
                // cosas se arreglan afuera, no reintentando.
                _registro.Error($"No se puede descargar '{archivo.Ruta}': {e.Message}");
                Borrar(temporal);
                throw new DescargaFallidaException($"El servidor no tiene '{archivo.Ruta}'. El manifiesto y los archivos publicados no coinciden.", e);
            }

            // No wait follows the last attempt, because nothing comes after it.
            if (intento < _opciones.MaxIntentos)
                await Esperar(intento, ct).ConfigureAwait(false);
        }

        // Agotado: lo que sobre no sirve para nada y se limpia.
        Borrar(temporal);
        throw new DescargaFallidaException($"No se pudo descargar '{archivo.Ruta}' tras {_opciones.MaxIntentos} intentos.", ultimoFallo);
    }

    async Task Traer(Uri url, ArchivoManifiesto archivo, string temporal, IProgress<ProgresoDescarga>? progreso, CancellationToken ct)
    {
        Directory.CreateDirectory(_rutas.Preparacion);

        // Zero means a full download from the start; a positive value means the file is incomplete
        // and a Range request asks for the rest.
        long yaTenemos = 0;

        {
            FileInfo info = new FileInfo(temporal);

            if (info.Exists)
            {
                // A temporary file longer than the manifest size can never be made right by
                // appending, so it is deleted and the download starts from zero.
                if (info.Length > archivo.Bytes)
                {
                    _registro.Aviso($"El temporal de '{archivo.Ruta}' estaba de mas; se descarta.");
                    Borrar(temporal);
                }
                else if (info.Length == archivo.Bytes)
                {
                    // A file of exactly the right length is not downloaded again. If its hash is
                    // wrong, the caller deletes it and the next attempt downloads it from scratch.
                    return;  // la huella la verifica el metodo que llama
                }
                else
                    yaTenemos = info.Length;
            }
        }

        using HttpRequestMessage pedido = new HttpRequestMessage(HttpMethod.Get, url);

        if (yaTenemos > 0)
            pedido.Headers.Range = new RangeHeaderValue(yaTenemos, null);

        using HttpResponseMessage respuesta = await _http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        if (!respuesta.IsSuccessStatusCode)
            throw new HttpRequestException($"El servidor respondio {(int)respuesta.StatusCode} para {url}.", null, respuesta.StatusCode);

        bool retomando = respuesta.StatusCode == HttpStatusCode.PartialContent;

        if (yaTenemos > 0 && !retomando)
        {
            // Pedimos desde un byte y nos mandaron todo: el servidor ignoro el
            // Range. Anexar ahora duplicaria el comienzo del archivo y el
            // problema se descubriria recien al verificar. Lo perdemos y
            // empezamos derecho.
            _registro.Aviso($"El servidor ignoro el Range de '{archivo.Ruta}'; se descarga completo.");
            Borrar(temporal);
            yaTenemos = 0;
        }
        else if (yaTenemos > 0 && respuesta.Content.Headers.ContentRange?.From != yaTenemos)
        {
            throw new DescargaFallidaException($"El servidor devolvio un rango distinto del pedido en '{archivo.Ruta}'.");
        }

        long? largo = respuesta.Content.Headers.ContentLength;
        // Example: with 1,000 bytes on disk and Content-Length 4,000, the total is 5,000, and the
        // manifest must say 5,000. When no length is announced, the check is left to Copiar.
        if (largo.HasValue && yaTenemos + largo.Value != archivo.Bytes)
        {
            throw new DescargaFallidaException(
                $"'{archivo.Ruta}' deberia pesar {archivo.Bytes} bytes y el servidor anuncia {yaTenemos + largo.Value}.");
        }

        using Stream entrada = await respuesta.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);

        // Abierto recien aqui: un fallo antes de empezar a bajar no toca el
        // temporal.
        using FileStream salida = new FileStream(
            temporal, retomando ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 64 * 1024, true);

        // Append is used only on 206. Otherwise Create truncates the file, so a full body never
        // lands after a stale prefix.
        await Copiar(entrada, salida, archivo, yaTenemos, progreso, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Copia el cuerpo de la respuesta al temporal. Si pasa demasiado tiempo
    /// sin llegar datos, la lectura se corta como un fallo de entrada/salida,
    /// que el llamador reintenta. El progreso se informa a lo sumo cada cuarto
    /// de segundo, y una vez mas al terminar.
    /// </summary>
    private async Task Copiar(Stream origen, Stream destino, ArchivoManifiesto archivo, long yaTenemos, IProgress<ProgresoDescarga>? progreso, CancellationToken ct)
    {
        byte[] buffer = new byte[64 * 1024];

        // The count starts at the bytes already on disk, so progress and the final size check
        // cover the whole file, not just this response.
        long escritos = yaTenemos;

        System.Diagnostics.Stopwatch reloj = System.Diagnostics.Stopwatch.StartNew();
        long marcaBytes = 0;
        TimeSpan marcaTiempo = TimeSpan.Zero;
        double velocidad = 0;

        while (true)
        {
            // Cada lectura tiene su propio tope de tiempo sin datos.
            using CancellationTokenSource porInactividad = CancellationTokenSource.CreateLinkedTokenSource(ct);
            porInactividad.CancelAfter(_opciones.TiempoSinDatos);

            int leidos;

            try
            {
                // Only the linked token is cancelled by the inactivity timer. The filter below
                // uses the caller's token to tell a stall apart from a real cancellation.
                leidos = await origen.ReadAsync(buffer, porInactividad.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Turning the stall into an IOException sends it through EsReintentable as a
                // retryable fault.
                throw new IOException($"La descarga de '{archivo.Ruta}' se quedo sin datos durante {_opciones.TiempoSinDatos.TotalSeconds:0} segundos.");
            }

            if (leidos == 0)
                break;

            await destino.WriteAsync(buffer.AsMemory(0, leidos), ct).ConfigureAwait(false);
            escritos += leidos;

            // Un informe por cada paquete recibido seria ruidoso. La velocidad
            // se calcula por tiempo transcurrido, no por paquete.
            var transcurrido = reloj.Elapsed - marcaTiempo;
            if (transcurrido.TotalMilliseconds < 250) continue;

            // The speed counts only the bytes of this response since the last report, over the
            // real time elapsed. Example: 500,000 bytes in 0.5 s gives 1,000,000 B/s.
            velocidad = (escritos - yaTenemos - marcaBytes) / transcurrido.TotalSeconds;
            marcaBytes = escritos - yaTenemos;
            marcaTiempo = reloj.Elapsed;

            progreso?.Report(new ProgresoDescarga(archivo.Ruta, escritos, archivo.Bytes, escritos, archivo.Bytes, velocidad));
        }

        await destino.FlushAsync(ct).ConfigureAwait(false);
        progreso?.Report(new ProgresoDescarga(archivo.Ruta, escritos, archivo.Bytes, escritos, archivo.Bytes, velocidad));

        // This catches a body that ends early when the server sent no Content-Length, or a
        // connection that closed cleanly before the end.
        if (escritos != archivo.Bytes)
            throw new IOException($"'{archivo.Ruta}' se corto en {escritos} de {archivo.Bytes} bytes.");
    }

    async Task Esperar(int intento, CancellationToken ct)
    {
        // The wait doubles on each attempt. With a 1 s base, attempt 1 waits 1 s and attempt 3
        // waits 4 s, each plus up to 249 ms of random jitter.
        double factor = Math.Pow(2, intento - 1);
        int azar = Random.Shared.Next(0, 250);  // para que varios PC no reintenten al mismo tiempo
        await Task.Delay(TimeSpan.FromMilliseconds(_opciones.EsperaBase.TotalMilliseconds * factor + azar), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The order of the catches in Obtener matters. An HttpRequestException that is not retryable
    /// falls through to the catch that gives up at once.
    /// </summary>
    static bool EsReintentable(Exception e)
        => e switch
        {
            HttpRequestException h => h.StatusCode == null
                                   || (int)h.StatusCode >= 500
                                   || h.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests,

            IOException => true,                        // corte de red al medio de la lectura
            DescargaFallidaException => true,           // huella mala: puede ser un corte invisible
            TaskCanceledException => true,              // nuestra cuenta atras: nadie nos cancelo a nosotros

            _ => false,
        };

    /// <summary>
    /// La ruta del archivo, codificada para la URL: cada tramo va escapado
    /// por su cuenta para que las '/' sigan siendo barras.
    /// </summary>
    internal static Uri ConstruirUrl(Uri baseArchivos, string rutaRelativa)
    {
        // Without a trailing slash, a relative Uri would replace the last segment of the base
        // instead of being appended to it.
        Uri baseConBarra = baseArchivos.AbsoluteUri.EndsWith('/') ? baseArchivos : new Uri(baseArchivos.AbsoluteUri + "/");
        // Escaping each segment on its own keeps the '/' separators, while spaces, '?' or '#'
        // inside a name are encoded.
        string escapada = string.Join('/', rutaRelativa.Split('/').Select(Uri.EscapeDataString));
        return new Uri(baseConBarra, escapada);
    }

    void Borrar(string ruta)
    {
        try
        {
            // Any failure to delete is only logged. A leftover file is dealt with next time by its
            // size and hash.
            if (File.Exists(ruta)) File.Delete(ruta);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _registro.Aviso($"No se pudo borrar el temporal '{ruta}': {e.Message}");
        }
    }
}
