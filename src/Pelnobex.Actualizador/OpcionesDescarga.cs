namespace Pelnobex.Actualizador;

/// <summary>
/// Cuanto insiste el <see cref="Descargador"/> y cuanto espera.
/// </summary>
public sealed class OpcionesDescarga
{
    public int MaxIntentos { get; set; } = 4;

    /// <summary>La espera antes del segundo intento; se dobla en cada uno.</summary>
    public TimeSpan EsperaBase { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Cuanto puede pasar una lectura sin que llegue nada.</summary>
    public TimeSpan TiempoSinDatos { get; set; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// Cuanto va de un archivo y del conjunto, y a que velocidad.
/// </summary>
public sealed record ProgresoDescarga(
    string Ruta,
    long BytesEnArchivo,
    long TotalArchivo,
    long BytesEnTotal,
    long TotalGeneral,
    double BytesPorSegundo);

/// <summary>
/// Un archivo que no se pudo bajar; el mensaje se le muestra al usuario.
/// </summary>
public sealed class DescargaFallidaException : Exception
{
    public DescargaFallidaException(string mensaje) : base(mensaje) { }

    public DescargaFallidaException(string mensaje, Exception? causa) : base(mensaje, causa) { }
}
