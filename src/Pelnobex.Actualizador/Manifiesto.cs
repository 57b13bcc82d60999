namespace Pelnobex.Actualizador;

/// <summary>un archivo individual del manifiesto</summary>
public sealed record ArchivoManifiesto(string Ruta, string Sha256, long Bytes);

/// <summary>manifiesto de una versión: qué archivos deben existir y cuánto deben pesar</summary>
public sealed record Manifiesto(
    int Version,
    string Etiqueta,
    Uri BaseArchivos,
    IReadOnlyList<ArchivoManifiesto> Archivos,
    string Ejecutable,
    bool BorrarSobrantes)
{
    /// <summary>
    /// Sums every declared size with checked long addition, so an overflowing total throws; an
    /// empty file list gives zero.
    /// </summary>
    public long BytesTotales => Archivos.Sum(a => a.Bytes);
}

/// <summary>
/// Signals that a manifest cannot be used as given.
/// </summary>
public sealed class ManifiestoInvalidoException : Exception
{
    public ManifiestoInvalidoException(string mensaje) : base(mensaje) { }
}
