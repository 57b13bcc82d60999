/*
 * Checks how the launcher replaces itself in a temporary folder. With no X.nuevo, PrepararRelevo
 * changes nothing. With one, the new contents take the executable's name. A later instance's
 * LimpiarRestos then removes X.viejo, leaving only the executable.
 */
using Pelnobex.Actualizador;

namespace Pelnobex.Pruebas;

public sealed class AutoActualizacionPruebas
{
    [Fact]
    public void UnaCopiaNuevaReemplazaAlEjecutableYElViejoSeLimpiaAlArrancar()
    {
        string carpeta = Directory.CreateTempSubdirectory().FullName;
        string exe = Path.Combine(carpeta, "Pelnobex.exe");
        File.WriteAllText(exe, "viejo");

        Assert.False(new AutoActualizacion(exe, RegistroNulo.Instancia).PrepararRelevo());
        Assert.Equal("viejo", File.ReadAllText(exe));

        File.WriteAllText(exe + ".nuevo", "nuevo");
        var relevo = new AutoActualizacion(exe, RegistroNulo.Instancia);
        Assert.True(relevo.PrepararRelevo());
        Assert.Equal(exe, relevo.RutaActual);
        Assert.Equal("nuevo", File.ReadAllText(exe));

        new AutoActualizacion(exe, RegistroNulo.Instancia).LimpiarRestos();
        // Only the executable remains: ".nuevo" was moved into place and ".viejo" was deleted.
        Assert.Equal(new[] { exe }, Directory.GetFiles(carpeta));
        Directory.Delete(carpeta, true);
    }
}
