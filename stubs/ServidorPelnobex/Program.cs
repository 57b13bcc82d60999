// Stand-in del servidor web del juego: publica el manifiesto y los archivos del cliente de
// muestra de publicado/ y el puente del launcher (puente.json), en http://localhost:8080.
using Microsoft.Extensions.FileProviders;
using Pelnobex.Actualizador;

var app = WebApplication.CreateBuilder(args).Build();
string publicado = Path.Combine(app.Environment.ContentRootPath, "publicado");
string puente = Path.Combine(app.Environment.ContentRootPath, "puente.json");

// El manifiesto se arma en cada pedido con el largo y la huella de lo que hay en publicado/.
app.MapGet("/cliente/manifiesto.json", async (IConfiguration config, CancellationToken ct) =>
{
    var archivos = new List<ArchivoManifiesto>();
    foreach (string ruta in Directory.EnumerateFiles(publicado, "*", SearchOption.AllDirectories).Order())
    {
        string relativa = Path.GetRelativePath(publicado, ruta).Replace('\\', '/');
        archivos.Add(new ArchivoManifiesto(relativa, await Huella.DeArchivo(ruta, ct), new FileInfo(ruta).Length));
    }

    IConfigurationSection ajustes = config.GetSection("Manifiesto");
    return Results.Json(new Manifiesto(
        ajustes.GetValue<int>("Version"),
        ajustes["Etiqueta"]!,
        new Uri("archivos/", UriKind.Relative),
        archivos,
        ajustes["Ejecutable"]!,
        ajustes.GetValue<bool>("BorrarSobrantes")));
});

// Los archivos publicados, con Range (206) para retomar descargas.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(publicado),
    RequestPath = "/cliente/archivos",
    ServeUnknownFileTypes = true,
});

app.MapGet("/otl_launcher.php", () => Results.Text(File.ReadAllText(puente), "application/json"));

app.Run("http://localhost:8080");
