namespace Pelnobex.Actualizador;

/// <summary>
/// Donde el launcher y el actualizador dejan lo que pasa, por nivel.
/// </summary>
public interface IRegistro
{
    void Info(string mensaje);
    void Aviso(string mensaje);
    void Error(string mensaje, Exception? error = null);
}

/// <summary>
/// Registro que descarta todo: sirve hasta que existe la carpeta de registros.
/// </summary>
public sealed class RegistroNulo : IRegistro
{
    public static readonly RegistroNulo Instancia = new RegistroNulo();

    RegistroNulo() { }

    public void Info(string mensaje) { }
    public void Aviso(string mensaje) { }
    public void Error(string mensaje, Exception? error = null) { }
}

/// <summary>
/// Anexa cada linea, con su fecha y su nivel, a <c>launcher.log</c> en la
/// carpeta de registros. Lo llaman varios hilos a la vez: la escritura va en
/// fila.
/// </summary>
public sealed class RegistroArchivo : IRegistro
{
    readonly string _archivo;
    readonly object _cerrojo = new object();

    public RegistroArchivo(string carpeta)
    {
        _archivo = Path.Combine(carpeta, "launcher.log");
    }

    public void Info(string mensaje) => Escribir("INFO", mensaje);

    public void Aviso(string mensaje) => Escribir("AVISO", mensaje);

    public void Error(string mensaje, Exception? error = null)
        => Escribir("ERROR", error is null ? mensaje : mensaje + Environment.NewLine + error);

    void Escribir(string nivel, string mensaje)
    {
        string linea = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{nivel}] {mensaje}{Environment.NewLine}";

        lock (_cerrojo)
        {
            try
            {
                File.AppendAllText(_archivo, linea);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Un registro que no se puede escribir no debe tumbar al launcher.
            }
        }
    }
}
