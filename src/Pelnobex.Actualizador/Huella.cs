using System.Security.Cryptography;

namespace Pelnobex.Actualizador;

/// <summary>
/// Huella SHA-256 en hex minuscula. La comparacion no distingue mayusculas.
/// </summary>
public static class Huella
{
    public const int LargoHex = 64;

    /// <summary>
    /// De un archivo, leido completo por rachas: los blobs pesan varios
    /// megabytes y no vale la pena subirlos a memoria.
    /// </summary>
    public static async Task<string> DeArchivo(string ruta, CancellationToken ct = default)
    {
        await using FileStream flujo = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        // The file is hashed as a stream, so memory use does not depend on file size.
        byte[] digest = await SHA256.HashDataAsync(flujo, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(digest);
    }

    public static string DeBytes(ReadOnlySpan<byte> datos)
        => Convert.ToHexStringLower(SHA256.HashData(datos));

    /// <summary>
    /// This accepts upper-case hex as well, because IsHexDigit allows both cases, and Coinciden
    /// ignores case anyway.
    /// </summary>
    public static bool EsValida(string? valor)
        => valor != null && valor.Length == LargoHex && valor.All(Uri.IsHexDigit);

    /// <summary>
    /// Two nulls compare as equal. A null and a hash never do.
    /// </summary>
    public static bool Coinciden(string? a, string? b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
