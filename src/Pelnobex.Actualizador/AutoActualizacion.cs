namespace Pelnobex.Actualizador;

/// <summary>
/// El relevo del launcher por una copia nueva de si mismo, que espera junto
/// al ejecutable con el nombre <c>X.nuevo</c>. Windows deja renombrar un
/// ejecutable en marcha pero no sobrescribirlo: el viejo se aparta como
/// <c>X.viejo</c> y se borra en un arranque posterior.
/// </summary>
public sealed class AutoActualizacion
{
    readonly string _ejecutable;
    IRegistro _registro;

    public AutoActualizacion(string ejecutable, IRegistro registro)
    {
        _ejecutable = ejecutable;
        _registro = registro;
    }

    /// <summary>El ejecutable a lanzar despues del relevo.</summary>
    public string RutaActual => _ejecutable;

    string Nuevo => _ejecutable + ".nuevo";

    string Viejo => _ejecutable + ".viejo";

    /// <summary>
    /// Pone la copia nueva en lugar del ejecutable. Devuelve false si no hay
    /// copia nueva o si el cambio no se pudo hacer; en ese caso el viejo
    /// sigue en su lugar.
    /// </summary>
    public bool PrepararRelevo()
    {
        if (!File.Exists(Nuevo)) return false;

        try
        {
            File.Move(_ejecutable, Viejo, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _registro.Error("No se pudo apartar el launcher viejo; sigue el actual", e);
            return false;
        }

        try
        {
            File.Move(Nuevo, _ejecutable);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _registro.Error("No se pudo poner el launcher nuevo; vuelve el actual", e);
            File.Move(Viejo, _ejecutable);
            return false;
        }

        _registro.Info($"Launcher relevado por la copia nueva en {_ejecutable}");
        return true;
    }

    /// <summary>
    /// Borra lo que aparto un relevo anterior. Si sigue en uso, queda para la
    /// proxima.
    /// </summary>
    public void LimpiarRestos()
    {
        try
        {
            if (File.Exists(Viejo)) File.Delete(Viejo);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _registro.Aviso($"No se pudo borrar '{Viejo}': {e.Message}");
        }
    }
}
