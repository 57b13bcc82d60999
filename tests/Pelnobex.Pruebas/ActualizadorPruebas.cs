/*
 * Runs Actualizador end to end against an in-memory ServidorDePrueba, with its own temporary root
 * folder for each test. Publicar puts the file bytes and a manifest built from their hashes and
 * lengths into the server. Each test then calls Comprobar and Aplicar, or PonerAlDia, and checks
 * the client folder, the plan and what estado.json keeps. Each case depends on how Comprobar
 * trusts the recorded length and write time, and on how Aplicar records and deletes.
 */
using System.Text;
using System.Text.Json;
using Pelnobex.Actualizador;

namespace Pelnobex.Pruebas;

public sealed class ActualizadorPruebas : IDisposable
{
    static readonly Uri UrlManifiesto = new("http://pelnobex.prueba/cliente/manifiesto.json");

    /// <summary>
    /// xUnit builds one instance per test, so client, preparation and estado.json never carry over
    /// from one test to the next.
    /// </summary>
    readonly string _carpeta = Directory.CreateTempSubdirectory().FullName;
    readonly ServidorDePrueba _servidor = new();
    readonly Rutas _rutas;
    readonly Actualizador.Actualizador _actualizador;

    public ActualizadorPruebas()
    {
        _rutas = new Rutas(_carpeta);
        _actualizador = new Actualizador.Actualizador(new HttpClient(_servidor), UrlManifiesto, _rutas, RegistroNulo.Instancia);
    }

    public void Dispose() => Directory.Delete(_carpeta, true);

    /// <summary>Publica los archivos y su manifiesto, con la base relativa al manifiesto.</summary>
    void Publicar(int version, bool borrarSobrantes, params (string Ruta, string Texto)[] archivos)
    {
        var lista = new List<ArchivoManifiesto>();
        foreach ((string ruta, string texto) in archivos)
        {
            byte[] datos = Encoding.UTF8.GetBytes(texto);
            _servidor.Archivos["/cliente/archivos/" + ruta] = datos;
            // The hash and length come from the exact UTF-8 bytes served, so a clean download
            // always matches its manifest entry.
            lista.Add(new ArchivoManifiesto(ruta, Huella.DeBytes(datos), datos.Length));
        }
        var manifiesto = new Manifiesto(version, $"1.{version}", new Uri("archivos/", UriKind.Relative), lista, "cliente.cmd", borrarSobrantes);
        // Web defaults use camelCase names, the same naming that OpcionesManifiesto expects when
        // reading.
        _servidor.Archivos[UrlManifiesto.AbsolutePath] = JsonSerializer.SerializeToUtf8Bytes(manifiesto, JsonSerializerOptions.Web);
    }

    string EnCliente(string ruta) => Path.Combine(_rutas.Cliente, ruta);

    async Task PonerAlDia()
    {
        var plan = await _actualizador.Comprobar(false, default);
        await _actualizador.Aplicar(plan, null, default);
    }

    [Fact]
    public async Task PrimeraCorridaInstalaTodoYLaSegundaNoTieneTrabajo()
    {
        Publicar(1, false, ("cliente.cmd", "@echo juego"), ("datos/mapa.txt", "el mapa"));
        var avances = new Avances();

        var plan = await _actualizador.Comprobar(false, default);
        Assert.True(plan.HayTrabajo);
        await _actualizador.Aplicar(plan, avances, default);

        Assert.Equal("@echo juego", File.ReadAllText(_actualizador.RutaDelEjecutable(plan.Manifiesto)));
        Assert.Equal("el mapa", File.ReadAllText(EnCliente("datos/mapa.txt")));
        // After Aplicar, the last report is the completion report for the last file: "@echo juego"
        // (11 bytes) plus "el mapa" (7 bytes) gives BytesEnTotal 18, equal to TotalGeneral.
        var ultimo = avances.Lista[^1];
        Assert.Equal(plan.Manifiesto.BytesTotales, ultimo.TotalGeneral);
        Assert.Equal(ultimo.TotalGeneral, ultimo.BytesEnTotal);

        // Every file now has matching length, write time and recorded hash, and VersionAplicada is
        // 1, so HayTrabajo is false without rehashing anything.
        Assert.False((await _actualizador.Comprobar(false, default)).HayTrabajo);
    }

    [Fact]
    public async Task LoAnotadoSeBuscaSinDistinguirMayusculasTrasReleerElEstado()
    {
        Publicar(1, false, ("datos/mapa.txt", "el mapa"));
        await PonerAlDia();

        // A fresh AlmacenEstado rereads estado.json, so the lookup tests what survived the trip to
        // disk and not the Estado kept in memory.
        Estado estado = new AlmacenEstado(_rutas.Estado, RegistroNulo.Instancia).Cargar();

        Assert.NotNull(estado.Buscar("Datos/Mapa.txt"));
    }

    [Fact]
    public async Task UnCambioQueConservaLargoYFechaSoloLoVeElModoReparar()
    {
        Publicar(1, false, ("cliente.cmd", "@echo juego"));
        await PonerAlDia();
        string exe = EnCliente("cliente.cmd");
        // "@echo fuego" has the same 11 bytes as the original, and restoring the write time makes
        // the fast check in normal mode see an unchanged file.
        DateTime escritura = File.GetLastWriteTimeUtc(exe);
        File.WriteAllText(exe, "@echo fuego");
        File.SetLastWriteTimeUtc(exe, escritura);

        Assert.False((await _actualizador.Comprobar(false, default)).HayTrabajo);
        // Repair mode hashes every file, finds the mismatch and queues only cliente.cmd.
        var plan = await _actualizador.Comprobar(true, default);
        Assert.Equal("cliente.cmd", Assert.Single(plan.Descargas).Ruta);
        await _actualizador.Aplicar(plan, null, default);

        Assert.Equal("@echo juego", File.ReadAllText(exe));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UnArchivoQueSaleDelManifiestoSeBorraSoloConBorrarSobrantes(bool borrarSobrantes)
    {
        Publicar(1, borrarSobrantes, ("cliente.cmd", "@echo juego"), ("viejo.txt", "ya no va"));
        await PonerAlDia();
        // Version 2 drops viejo.txt and leaves cliente.cmd the same, so nothing is downloaded, but
        // the version change alone still gives work.
        Publicar(2, borrarSobrantes, ("cliente.cmd", "@echo juego"));

        var plan = await _actualizador.Comprobar(false, default);
        Assert.Empty(plan.Descargas);
        await _actualizador.Aplicar(plan, null, default);

        Assert.Equal(!borrarSobrantes, File.Exists(EnCliente("viejo.txt")));
        // With deletion the entry was forgotten. Without it, Sobrantes is empty anyway.
        // VersionAplicada is now 2 in both cases.
        Assert.False((await _actualizador.Comprobar(false, default)).HayTrabajo);
    }

    /// <summary>
    /// The cases are malformed JSON, a manifest with no "ejecutable", a hash that Huella.EsValida
    /// rejects, and a negative byte count.
    /// </summary>
    [Theory]
    [InlineData("{ esto no es json")]
    [InlineData("""{"version":1,"etiqueta":"1","baseArchivos":"archivos/","archivos":[],"borrarSobrantes":false}""")]
    [InlineData("""{"version":1,"etiqueta":"1","baseArchivos":"archivos/","archivos":[{"ruta":"a","sha256":"xyz","bytes":1}],"ejecutable":"a","borrarSobrantes":false}""")]
    [InlineData("""{"version":1,"etiqueta":"1","baseArchivos":"archivos/","archivos":[{"ruta":"a","sha256":"e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855","bytes":-1}],"ejecutable":"a","borrarSobrantes":false}""")]
    public async Task ManifiestoInvalidoSeRechaza(string json)
    {
        _servidor.Archivos[UrlManifiesto.AbsolutePath] = Encoding.UTF8.GetBytes(json);

        await Assert.ThrowsAsync<ManifiestoInvalidoException>(() => _actualizador.Comprobar(false, default));
    }

    [Fact]
    public async Task SinManifiestoPublicadoFallaLaConexion()
    {
        // With nothing published, the server answers 404 and EnsureSuccessStatusCode throws before
        // any JSON is read.
        await Assert.ThrowsAsync<HttpRequestException>(() => _actualizador.Comprobar(false, default));
    }

    [Fact]
    public async Task UnArchivoQueNoSePuedePonerFallaConMensaje()
    {
        Publicar(1, false, ("cliente.cmd", "@echo juego"));
        // A folder sits at the file's path, so FileInfo reports it missing and Comprobar queues
        // it. The move in Aplicar then fails, and Aplicar reports that failure as
        // AplicacionFallidaException.
        Directory.CreateDirectory(EnCliente("cliente.cmd"));
        var plan = await _actualizador.Comprobar(false, default);

        await Assert.ThrowsAsync<AplicacionFallidaException>(() => _actualizador.Aplicar(plan, null, default));
    }
}
