namespace Pelnobex.Actualizador;

/// <summary>
/// Las carpetas y archivos del launcher, todos bajo una misma raiz: el
/// cliente instalado, la preparacion de las descargas, los registros y
/// <c>estado.json</c>.
/// </summary>
public sealed class Rutas
{
    readonly string _raiz;

    public Rutas(string raiz)
    {
        _raiz = raiz;
    }

    /// <summary>
    /// Una carpeta <c>Pelnobex</c> en los datos locales del usuario.
    /// </summary>
    public static Rutas PorDefecto()
        => new Rutas(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnobex"));

    /// <summary>Donde queda instalado el cliente del juego.</summary>
    public string Cliente => Path.Combine(_raiz, "cliente");

    public string Preparacion => Path.Combine(_raiz, "preparacion");

    public string Registros => Path.Combine(_raiz, "registros");

    public string Estado => Path.Combine(_raiz, "estado.json");

    /// <summary>
    /// El temporal de preparacion de un archivo, nombrado por su huella.
    /// </summary>
    public string EnPreparacion(string sha256)
        => Path.Combine(Preparacion, sha256 + ".parcial");

    /// <summary>
    /// Crea las carpetas que falten.
    /// </summary>
    public void Asegurar()
    {
        Directory.CreateDirectory(Cliente);
        Directory.CreateDirectory(Preparacion);
        Directory.CreateDirectory(Registros);
    }
}
