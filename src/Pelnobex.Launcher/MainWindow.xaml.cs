/*
 * Drives the launcher window. On load it starts fetching news and server status without awaiting
 * it, then runs the update cycle. The cycle asks the updater for a plan, applies any downloads
 * with progress shown in the bar, and finally enables Play. Repair reruns the same cycle with
 * modoReparar set. Failures are logged and shown as a short message, and Play then stays available
 * only if the client executable from the last manifest exists. All requests share one cancellation
 * source and one HttpClient, and both are released when the window closes.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Pelnobex.Actualizador;

namespace Pelnobex.Launcher;

/// <summary>
/// Ventana principal: muestra las notas y el estado del servidor, ejecuta el
/// ciclo de actualización en segundo plano y lanza el cliente cuando todo
/// está al día.
/// </summary>
public partial class MainWindow : Window
{
    private readonly Ajustes _ajustes;
    private readonly Rutas _rutas;
    private readonly IRegistro _registro;
    private readonly CancellationTokenSource _cierre = new();
    /// <summary>
    /// The infinite timeout keeps long downloads from hitting HttpClient's default limit. Requests
    /// stop through the _cierre token instead.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Actualizador.Actualizador _actualizador;
    /// <summary>
    /// Null until Comprobar has returned once. Play and HayClienteUsable both bail out while it is
    /// null.
    /// </summary>
    private Manifiesto? _manifiesto;
    /// <summary>
    /// TickCount64 of the last progress redraw, which Avanzar uses to throttle updates.
    /// </summary>
    private long _ultimoAviso;

    public MainWindow(Ajustes ajustes, Rutas rutas, IRegistro registro)
    {
        _ajustes = ajustes;
        _rutas = rutas;
        _registro = registro;
        InitializeComponent();

        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _actualizador = new Actualizador.Actualizador(_http, new Uri(ajustes.Manifiesto), rutas, registro);

        Loaded += AlCargar;
        // Cancelling before disposal stops any pending check, download or news request that uses
        // the shared client.
        Closed += (_, _) => { _cierre.Cancel(); _http.Dispose(); };
    }

    private async void AlCargar(object sender, RoutedEventArgs e)
    {
        // The news task is not awaited, so it runs alongside the update check.
        _ = CargarNovedades();
        await PonerAlDia();
    }

    // ------------------------------------------------------ actualización

    private async Task PonerAlDia(bool modoReparar = false)
    {
        // Both buttons stay disabled while a cycle runs, so Repair cannot start a second cycle on
        // top of it. Repair comes back in finally; Play comes back only on success or through
        // Fallar.
        BtnJugar.IsEnabled = false;
        BtnReparar.IsEnabled = false;
        Barra.Visibility = Visibility.Visible;
        Barra.IsIndeterminate = true;
        TxtDetalle.Text = "";

        TxtEstado.Foreground = (Brush)FindResource("Tinta");
        TxtEstado.Text = modoReparar ? "Verificando todos los archivos" : "Comprobando actualizaciones";

        try
        {
            // The manifest is stored even when the plan has no downloads, so Play can resolve the
            // client path.
            var plan = await _actualizador.Comprobar(modoReparar, _cierre.Token);
            _manifiesto = plan.Manifiesto;
            TxtVersion.Text = "Cliente " + plan.Manifiesto.Etiqueta;

            if (plan.HayTrabajo)
            {
                TxtEstado.Text = modoReparar
                    ? $"Reponiendo {plan.Descargas.Count} archivos"
                    : $"Actualizando {plan.Descargas.Count} archivos";
                Barra.IsIndeterminate = false;
                Barra.Value = 0;

                // A Progress created on the UI thread posts each report back to that thread, so
                // Avanzar can update controls directly.
                var avance = new Progress<ProgresoDescarga>(Avanzar);
                await _actualizador.Aplicar(plan, avance, _cierre.Token);
            }

            Barra.IsIndeterminate = false;
            Barra.Visibility = Visibility.Collapsed;
            TxtEstado.Text = "Listo para jugar";
            TxtDetalle.Text = "";
            BtnJugar.IsEnabled = true;
        }
        catch (OperationCanceledException)
        {
            // Se cerró la ventana mientras actualizaba; no hay nada que mostrar.
        }
        catch (Exception ex)
        {
            Fallar(ex);
        }
        finally
        {
            BtnReparar.IsEnabled = true;
        }
    }

    /// <summary>
    /// Actualiza la barra y la velocidad con la que avanza la descarga.
    /// </summary>
    private void Avanzar(ProgresoDescarga p)
    {
        var ahora = Environment.TickCount64;
        // A report whose running total has reached the overall total is always drawn, so the bar
        // ends full even inside the throttle window.
        var terminando = p.BytesEnTotal >= p.TotalGeneral;
        // Other reports are dropped if under 250 ms have passed since the last drawn one. For
        // example, reports at 0, 100 and 300 ms draw only the first and the third.
        if (!terminando && ahora - _ultimoAviso < 250) return;
        _ultimoAviso = ahora;

        // Guarded against a zero total and clamped to 0–100. For example, 30 MB of 120 MB gives
        // 25.
        Barra.Value = p.TotalGeneral > 0
            ? Math.Clamp(100.0 * p.BytesEnTotal / p.TotalGeneral, 0, 100)
            : 0;

        TxtDetalle.Text = $"{EnMegas(p.BytesEnTotal)} de {EnMegas(p.TotalGeneral)}" +
                          $"   ·   {EnVelocidad(p.BytesPorSegundo)}";
    }

    private void Fallar(Exception ex)
    {
        _registro.Error("Fallo el ciclo de actualizacion", ex);
        Barra.IsIndeterminate = false;
        Barra.Visibility = Visibility.Collapsed;
        TxtEstado.Foreground = (Brush)FindResource("Rojo");
        TxtEstado.Text = MensajeDe(ex);
        TxtDetalle.Text = "";

        // Si ya hay un cliente instalado se puede jugar igual; la actualización
        // puede intentarse de nuevo al abrir el launcher con conexión.
        BtnJugar.IsEnabled = HayClienteUsable();
    }

    /// <summary>
    /// Updater failure types carry their own message. Other known types map to fixed texts, with a
    /// generic fallback for anything else.
    /// </summary>
    private static string MensajeDe(Exception ex) => ex switch
    {
        ManifiestoInvalidoException => "El servidor devolvio una lista de archivos que no se pudo leer.",
        DescargaFallidaException e => e.Message,
        AplicacionFallidaException e => e.Message,
        HttpRequestException => "No se pudo conectar con el servidor. Revisa tu conexion.",
        TaskCanceledException => "El servidor tardo demasiado en responder.",
        IOException => "No se pudo escribir en el disco. Revisa que haya espacio libre.",
        UnauthorizedAccessException => "Windows no dejo escribir en la carpeta del juego.",
        _ => "Algo salio mal al actualizar. El detalle esta en la carpeta de registros."
    };

    private bool HayClienteUsable()
    {
        // Without a manifest the executable path can't be resolved, so Play stays off.
        if (_manifiesto is null) return false;
        var ruta = _actualizador.RutaDelEjecutable(_manifiesto);
        return File.Exists(ruta);
    }

    // ------------------------------------------------------ novedades

    private async Task CargarNovedades()
    {
        // Traer turns request, timeout and parse errors into an empty Portada with a null server,
        // so the lines below always get a value.
        var portada = await ServicioNovedades.Traer(_http, _ajustes.Novedades, _cierre.Token);
        ListaNovedades.ItemsSource = portada.Notas;
        TxtSinNovedades.Visibility = portada.Notas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Null here means the request failed, the reply could not be parsed, or the reply had no
        // server field.
        if (portada.Servidor is null)
        {
            TxtServidor.Text = "No se pudo consultar el servidor";
            PuntoServidor.Fill = (Brush)FindResource("TintaTenue");
            return;
        }

        if (portada.Servidor.EnLinea)
        {
            var jugadores = portada.Servidor.Jugadores;
            // Singular wording is used only for exactly one player; zero shows in the plural form.
            var cuantos = jugadores == 1 ? "1 jugador" : $"{jugadores} jugadores";
            TxtServidor.Text = "Servidor en linea  ·  " + cuantos;
            PuntoServidor.Fill = (Brush)FindResource("Verde");
        }
        else
        {
            TxtServidor.Text = "Servidor fuera de linea";
            PuntoServidor.Fill = (Brush)FindResource("Rojo");
        }
    }

    // ------------------------------------------------------ acciones

    private void Jugar_Click(object sender, RoutedEventArgs e)
    {
        if (_manifiesto is null) return;
        var exe = _actualizador.RutaDelEjecutable(_manifiesto);

        try
        {
            var inicio = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                UseShellExecute = false
            };
            Process.Start(inicio);
            _registro.Info("Cliente lanzado; se cierra el launcher.");
            // Closing also cancels and disposes the shared client through the Closed handler.
            Close();
        }
        catch (Exception ex)
        {
            _registro.Error("No se pudo lanzar el cliente", ex);
            TxtEstado.Foreground = (Brush)FindResource("Rojo");
            TxtEstado.Text = "No se pudo abrir el juego. Prueba con Reparar.";
        }
    }

    /// <summary>
    /// Reruns the whole update cycle with modoReparar set.
    /// </summary>
    private async void Reparar_Click(object sender, RoutedEventArgs e) => await PonerAlDia(modoReparar: true);

    private void Minimizar_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BarraTitulo_Arrastrar(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so it is only called for that button.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    // ------------------------------------------------------ formato

    /// <summary>
    /// Convierte una cifra de bytes a megabytes para mostrar el progreso de cada
    /// parte y del conjunto, con un decimal.
    /// </summary>
    private static string EnMegas(long bytes)
        => (bytes / 1_048_576.0).ToString("0.0") + " MB";

    /// <summary>
    /// Lleva la velocidad medida a kilobytes o megabytes por segundo según su tamaño,
    /// para que el número quede legible sin importar si va muy despacio o muy rápido.
    /// </summary>
    private static string EnVelocidad(double bytesPorSegundo)
    {
        // The negated comparison also sends NaN to kB/s. For example, 524288 B/s shows 512 kB/s,
        // and 3145728 B/s shows 3.0 MB/s.
        if (!(bytesPorSegundo >= 1_048_576)) return (bytesPorSegundo / 1024).ToString("0") + " kB/s";
        return (bytesPorSegundo / 1_048_576).ToString("0.0") + " MB/s";
    }
}
