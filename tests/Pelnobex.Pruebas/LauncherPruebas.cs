/*
 * Tests the launcher's reading of the bridge and of its settings. Novedades must turn a valid
 * bridge response into notes and server status, and a missing or unreadable bridge into empty
 * notes and a null Servidor rather than an exception. Ajustes must read launcher.json and fall
 * back to defaults when the file is broken.
 */
using System.Text;
using Pelnobex.Launcher;

namespace Pelnobex.Pruebas;

public sealed class LauncherPruebas
{
    const string Puente = "/otl_launcher.php";

    [Fact]
    public async Task LasNovedadesTraenNotasYEstadoDelServidor()
    {
        var servidor = new ServidorDePrueba();
        servidor.Archivos[Puente] = Encoding.UTF8.GetBytes(
            """{"novedades":[{"fecha":1760000000,"tipo":"Parche","titulo":"Nuevo mapa","cuerpo":""}],"servidor":{"enLinea":true,"jugadores":12}}""");

        var portada = await ServicioNovedades.Traer(new HttpClient(servidor), "http://pelnobex.prueba" + Puente);

        Assert.Equal("Nuevo mapa", Assert.Single(portada.Notas).Titulo);
        Assert.True(portada.Servidor!.EnLinea);
        Assert.Equal(12, portada.Servidor.Jugadores);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("<html>error</html>")]
    public async Task UnPuenteCaidoODanadoNoTraeNotasNiServidor(string? cuerpo)
    {
        var servidor = new ServidorDePrueba();
        if (cuerpo != null) servidor.Archivos[Puente] = Encoding.UTF8.GetBytes(cuerpo);

        var portada = await ServicioNovedades.Traer(new HttpClient(servidor), "http://pelnobex.prueba" + Puente);

        Assert.Empty(portada.Notas);
        Assert.Null(portada.Servidor);
    }

    [Fact]
    public void LosAjustesSeLeenYUnArchivoRotoVuelveALosValoresPorDefecto()
    {
        string carpeta = Directory.CreateTempSubdirectory().FullName;
        string archivo = Path.Combine(carpeta, "launcher.json");

        File.WriteAllText(archivo, """{"manifiesto":"http://otro/m.json","instalacion":"D:\\Juegos"}""");
        var ajustes = Ajustes.Cargar(carpeta);
        Assert.Equal("http://otro/m.json", ajustes.Manifiesto);
        Assert.Equal("D:\\Juegos", ajustes.Instalacion);

        File.WriteAllText(archivo, "{ roto");
        // The broken file gives the same manifest URL as a fresh Ajustes instead of throwing.
        Assert.Equal(new Ajustes().Manifiesto, Ajustes.Cargar(carpeta).Manifiesto);
        Directory.Delete(carpeta, true);
    }
}
