/*
 * Tests Descargador against the in-memory server. Each case checks what is left in the preparation
 * folder and which requests the server recorded: a full download, resuming a partial file with or
 * without Range, retrying a bad hash, and a missing file.
 */
using Pelnobex.Actualizador;

namespace Pelnobex.Pruebas;

public sealed class DescargadorPruebas : IDisposable
{
    /// <summary>
    /// 200,000 generated bytes, enough for a 50,000-byte partial prefix. The space in the path
    /// checks that the request URL is escaped, as the "%20" keys show.
    /// </summary>
    static readonly byte[] Datos = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
    static readonly ArchivoManifiesto Archivo = new("datos/mapa 1.bin", Huella.DeBytes(Datos), Datos.Length);
    static readonly Uri Base = new("http://pelnobex.prueba/cliente/archivos");

    readonly string _carpeta = Directory.CreateTempSubdirectory().FullName;
    readonly ServidorDePrueba _servidor = new();
    readonly Rutas _rutas;
    readonly Descargador _descargador;

    public DescargadorPruebas()
    {
        _rutas = new Rutas(_carpeta);
        // Two attempts and a 1 ms base wait keep the retry test fast.
        _descargador = new Descargador(new HttpClient(_servidor), _rutas, RegistroNulo.Instancia,
            new OpcionesDescarga { MaxIntentos = 2, EsperaBase = TimeSpan.FromMilliseconds(1) });
    }

    public void Dispose() => Directory.Delete(_carpeta, true);

    [Fact]
    public async Task DescargaCompletaQuedaEnPreparacionConSuHuella()
    {
        _servidor.Archivos["/cliente/archivos/datos/mapa%201.bin"] = Datos;

        string temporal = await _descargador.Obtener(Base, Archivo, null, default);

        Assert.Equal(_rutas.EnPreparacion(Archivo.Sha256), temporal);
        Assert.Equal(Datos, File.ReadAllBytes(temporal));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TemporalParcialSeRetomaConRangeOSeRehaceSiElServidorLoIgnora(bool atiendeRange)
    {
        _servidor.Archivos["/cliente/archivos/datos/mapa%201.bin"] = Datos;
        _servidor.AtiendeRange = atiendeRange;
        Directory.CreateDirectory(_rutas.Preparacion);
        // Preloads the first 50,000 bytes as the ".parcial" file named by the hash.
        File.WriteAllBytes(_rutas.EnPreparacion(Archivo.Sha256), Datos[..50_000]);

        string temporal = await _descargador.Obtener(Base, Archivo, null, default);

        Assert.Equal(Datos, File.ReadAllBytes(temporal));
        // Exactly one request asks from byte 50,000. When the server ignores Range it sends the
        // whole file with 200, and the result still has to match, so the prefix must be rewritten
        // and not appended to.
        Assert.Equal(50_000, Assert.Single(_servidor.Pedidos).Desde);
    }

    [Fact]
    public async Task HuellaMalaSeReintentaYLuegoSeAbandona()
    {
        // Same length but the wrong hash. With MaxIntentos 2 this gives two requests and no bad
        // temporary file left behind.
        _servidor.Archivos["/cliente/archivos/datos/mapa%201.bin"] = Datos.Reverse().ToArray();

        await Assert.ThrowsAsync<DescargaFallidaException>(() => _descargador.Obtener(Base, Archivo, null, default));

        Assert.Equal(2, _servidor.Pedidos.Count);
        Assert.False(File.Exists(_rutas.EnPreparacion(Archivo.Sha256)));
    }

    [Fact]
    public async Task ArchivoQueNoEstaSeAbandonaSinReintentar()
    {
        await Assert.ThrowsAsync<DescargaFallidaException>(() => _descargador.Obtener(Base, Archivo, null, default));

        // A 404 is given up at once, without a second request.
        Assert.Single(_servidor.Pedidos);
    }
}
