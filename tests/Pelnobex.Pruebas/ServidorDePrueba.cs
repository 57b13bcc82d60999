using System.Net;
using System.Net.Http.Headers;
using Pelnobex.Actualizador;

namespace Pelnobex.Pruebas;

/// <summary>
/// Un servidor en memoria detras de un HttpClient real: sirve bytes por ruta,
/// atiende o ignora el Range y anota cada pedido.
/// </summary>
sealed class ServidorDePrueba : HttpMessageHandler
{
    public Dictionary<string, byte[]> Archivos { get; } = new();
    public bool AtiendeRange { get; set; } = true;
    public List<(string Ruta, long? Desde)> Pedidos { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct)
    {
        string ruta = pedido.RequestUri!.AbsolutePath;
        long? desde = pedido.Headers.Range?.Ranges.First().From;
        Pedidos.Add((ruta, desde));

        if (!Archivos.TryGetValue(ruta, out byte[]? datos))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));

        int inicio = AtiendeRange ? (int)(desde ?? 0) : 0;
        var respuesta = new HttpResponseMessage(inicio > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(datos, inicio, datos.Length - inicio),
        };
        if (inicio > 0)
            respuesta.Content.Headers.ContentRange = new ContentRangeHeaderValue(inicio, datos.Length - 1, datos.Length);
        return Task.FromResult(respuesta);
    }
}

/// <summary>Guarda cada avance en el momento, sin pasar por otro hilo.</summary>
sealed class Avances : IProgress<ProgresoDescarga>
{
    public List<ProgresoDescarga> Lista { get; } = new();
    public void Report(ProgresoDescarga p) => Lista.Add(p);
}
