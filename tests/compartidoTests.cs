/*
 * Tests the static helpers in compartido. They cover building the server address, keeping the
 * terminal id in the registry, deleting an executable whose version differs, copying and removing
 * the update tree, and waiting for running Welvitia processes. Several tests touch real machine
 * state: the LocalMachine registry, the start folder and /bin/sleep, which means a Unix-like
 * system.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Update_Welvitia.Utilidades;
using Xunit;

namespace Update_Welvitia.Tests
{
    public class compartidoTests
    {
        [Fact]
        public void URI_CompletaLaDireccionDelServidor()
        {
            Assert.Equal("http://cloud.vendor.example/aliquoserver/", compartido.URI(" cloud.vendor.example "));
            Assert.Equal("http://host:8080/aliquoserver/", compartido.URI("http://host:8080/aliquoserver/update.svc"));
            Assert.Equal("http://host/aliquoserver/", compartido.URI("host\\aliquoserver\\service.asmx"));
            Assert.Equal("https://host/aliquoserver/", compartido.URI("https://host/aliquoserver/update.svc"));
            // An https address must give the SOAP client an https binding, or calls to an https
            // server would fail.
            Assert.Equal("https", new server(compartido.URI("https://host") + "update.svc").connection.Endpoint.Binding.Scheme);
        }

        [Fact]
        public void GenerateGUID_GuardaElIdentificadorYLoConserva()
        {
            string clave = compartido.RegistryKey() + @"\Welvitia";
            compartido.ActivateSecurity_Registry();
            // The key is opened writable and used without a null check, so it must exist once
            // ActivateSecurity_Registry has run; DeleteValue with false does not throw when
            // IdTerminal is already absent.
            using (RegistryKey rkRegistro = Registry.LocalMachine.OpenSubKey(clave, true))
            {
                rkRegistro.DeleteValue("IdTerminal", false);
            }

            // The first call writes a new GUID because the value was just removed; the second must
            // keep it, so both reads match.
            compartido.GenerateGUID();
            string id = IdTerminal(clave);
            Assert.True(Guid.TryParse(id, out Guid guid));

            compartido.GenerateGUID();
            Assert.Equal(id, IdTerminal(clave));
        }

        [Fact]
        public void ExisteFicheroYVersion_ConservaLaVersionIgualYBorraLaDistinta()
        {
            // A random name keeps runs apart. The assembly holding compartido is copied so the
            // file has a real file version to compare.
            string fichero = "Prueba_" + Guid.NewGuid().ToString("N") + ".exe";
            string ruta = Path.Combine(compartido.MyDirectoryStart, fichero);
            File.Copy(typeof(compartido).Assembly.Location, ruta);

            // With a matching version the file stays. The second call passes a different version,
            // and ExisteFicheroYVersion deletes the file.
            compartido.ExisteFicheroYVersion(fichero, "1.0.0.0", false);
            Assert.True(File.Exists(ruta));

            compartido.ExisteFicheroYVersion(fichero, "9.0.41110.0", false);
            Assert.False(File.Exists(ruta));
        }

        [Fact]
        public void CopiarEstructura_SobreescribeLaInstalacionYBorrarEstructura_LimpiaLaDescarga()
        {
            string raiz = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string descarga = Path.Combine(raiz, "Update");
            string origen = Path.Combine(descarga, "update_1");
            string destino = Path.Combine(raiz, "Instalacion");
            Directory.CreateDirectory(Path.Combine(origen, "PlugIn5", "Informes"));
            Directory.CreateDirectory(destino);
            File.WriteAllText(Path.Combine(origen, "Welvitia.exe.config"), "nuevo");
            File.WriteAllText(Path.Combine(origen, "PlugIn5", "Informes", "informe.rpt"), "informe");
            File.WriteAllText(Path.Combine(destino, "Welvitia.exe.config"), "viejo");

            // Files already in the target are overwritten, and missing subfolders such as
            // PlugIn5\Informes are created.
            compartido.CopiarEstructura(origen, destino);
            Assert.Equal("nuevo", File.ReadAllText(Path.Combine(destino, "Welvitia.exe.config")));
            Assert.Equal("informe", File.ReadAllText(Path.Combine(destino, "PlugIn5", "Informes", "informe.rpt")));

            //Un fichero bloqueado con Welvitia ya cerrado no deja la copia esperando sin fin
            using (new FileStream(Path.Combine(destino, "Welvitia.exe.config"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Task copia = Task.Run(() => compartido.CopiarEstructura(origen, destino));
                // WhenAny returns whichever task ends first, so Same passes only if the copy
                // finishes before the 30 second delay.
                Assert.Same(copia, Task.WhenAny(copia, Task.Delay(30000)).Result);
            }

            // BorrarEstructura removes the whole Update folder, including update_1 inside it.
            compartido.BorrarEstructura(descarga);
            Assert.False(Directory.Exists(descarga));
        }

        [Fact]
        public void WaitClosedWelvitia_EsperaTambienAWelvitiaCDP()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            // Copying sleep under the name WelvitiaCDP gives a process with that name that runs
            // for 30 seconds.
            File.Copy("/bin/sleep", Path.Combine(carpeta, "WelvitiaCDP"));
            Process welvitiaCDP = Process.Start(Path.Combine(carpeta, "WelvitiaCDP"), "30");

            Task espera = compartido.WaitClosedWelvitia();
            // The wait must still be pending after 2 seconds while WelvitiaCDP runs, then end
            // within 5 seconds of killing it.
            Assert.False(espera.Wait(2000));
            welvitiaCDP.Kill();
            Assert.True(espera.Wait(5000));
        }

        private static string IdTerminal(string clave)
        {
            using (RegistryKey rkRegistro = Registry.LocalMachine.OpenSubKey(clave, false))
            {
                // A missing value reads as an empty string, which fails Guid.TryParse in the test.
                return rkRegistro.GetValue("IdTerminal", "").ToString();
            }
        }
    }
}
