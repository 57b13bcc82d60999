/*
 * Starts the launcher. It finds the running executable, loads settings from its folder, builds and
 * creates the install paths, and opens a file log. It then installs global error handlers and asks
 * the self-update helper whether a newer launcher copy is staged. If one is, it starts that copy
 * and shuts down; otherwise it opens the main window with the same settings, paths and log.
 */
using System.IO;
using System.Windows;
using Pelnobex.Actualizador;

namespace Pelnobex.Launcher;

/// <summary>
/// Arranque del launcher: arma rutas y registro, revisa si debe relevarse por
/// una versión nueva y, si no, abre la ventana principal.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Holds a no-op logger until OnStartup replaces it with the file log.
    /// </summary>
    private IRegistro _registro = RegistroNulo.Instancia;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Environment.ProcessPath can be null, so a path in the app base directory is built as a
        // fallback.
        var ejecutable = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Pelnobex.exe");
        var ajustes = Ajustes.Cargar(Path.GetDirectoryName(ejecutable)!);
        var rutas = string.IsNullOrWhiteSpace(ajustes.Instalacion)
            ? Rutas.PorDefecto()
            : new Rutas(ajustes.Instalacion);
        rutas.Asegurar();
        _registro = new RegistroArchivo(rutas.Registros);
        _registro.Info($"Launcher iniciado desde {ejecutable}");

        EngancharErrores();

        if (Relevar(ejecutable))
        {
            // El relevo lanza una copia nueva y esta se cierra sola.
            return;
        }

        new MainWindow(ajustes, rutas, _registro).Show();
    }

    private bool Relevar(string ejecutable)
    {
        var relevo = new AutoActualizacion(ejecutable, _registro);
        relevo.LimpiarRestos();
        // LimpiarRestos runs on every start, even when no relay follows. A false result from
        // PrepararRelevo means this process keeps running and opens its own window.
        if (!relevo.PrepararRelevo())
        {
            return false;
        }

        try
        {
            var inicio = new System.Diagnostics.ProcessStartInfo(relevo.RutaActual)
            {
                WorkingDirectory = Path.GetDirectoryName(relevo.RutaActual)!,
                UseShellExecute = false
            };
            System.Diagnostics.Process.Start(inicio);
            Shutdown();
            return true;
        }
        catch (Exception ex)
        {
            _registro.Error("No se pudo relanzar el launcher actualizado", ex);
            return false;
        }
    }

    private void EngancharErrores()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            _registro.Error("Error no controlado en la interfaz", args.Exception);
            Avisar(args.Exception);
            // Marking the exception handled keeps WPF from ending the app after the warning dialog
            // is shown.
            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            _registro.Error("Error no controlado", args.ExceptionObject as Exception);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _registro.Error("Tarea con error sin observar", args.Exception);
            // SetObserved stops the unobserved task exception from being escalated further.
            args.SetObserved();
        };
    }

    private void Avisar(Exception e)
    {
        var texto = "El launcher se encontro con un problema:\n\n" + e.Message +
                    "\n\nEl detalle quedo en la carpeta de registros.";
        MessageBox.Show(texto, "Pelnobex", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
