/*
 * Runs the update client code against a local HTTP server from UpdateServer.Program, which serves
 * a fresh temporary folder. The constructor finds a free port, creates the folder and starts the
 * listener; each test writes zips into the folder and checks what the client sees. Dispose stops
 * the listener.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Update_Welvitia.Utilidades;
using Xunit;

namespace Update_Welvitia.Tests
{
    /// <summary>
    /// El trabajo de actualización contra el sustituto del servidor (stubs/UpdateServer) en un puerto local
    /// </summary>
    public class UpdateServerTests : IDisposable
    {
        private readonly string carpeta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string servidor;
        private readonly HttpListener listener;

        public UpdateServerTests()
        {
            Directory.CreateDirectory(carpeta);
            // Binding to port 0 lets the system pick a free loopback port; it is read and released
            // so the HTTP listener can take it.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            servidor = "127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // The prefix is the address compartido.URI builds from servidor (scheme plus
            // /aliquoserver/), so client requests land on this listener.
            listener = UpdateServer.Program.Start("http://" + servidor + "/aliquoserver/", carpeta);
        }

        public void Dispose()
        {
            //Stop y no Close: tras Close, Mono falla a veces al cerrar el proceso de pruebas
            listener.Stop();
        }

        [Fact]
        public void LastVersion_DevuelveLaActualizacionMasNueva()
        {
            foreach (string fichero in new[] { "Welvitia-9.0.1.0.zip", "Welvitia-10.0.0.0.zip", "WelvitiaCDP-2.0.0.0.zip" })
            {
                File.WriteAllText(Path.Combine(carpeta, fichero), "");
            }

            connectServer.IupdateClient client = new server(compartido.URI(servidor) + "update.svc").connection;
            Assert.Equal("Welvitia-10.0.0.0.zip", client.LastVersionClient("9.0.1.0"));
            Assert.Equal("", client.LastVersionClient("10.0.0.0"));
            // "1" does not parse as a Version, so the server treats it as 0.0 and any CDP zip is
            // newer.
            Assert.Equal("WelvitiaCDP-2.0.0.0.zip", client.LastVersionCDP("1"));
        }

        [Fact]
        public void DescargarFichero_DescargaYDescomprimeLaActualizacion()
        {
            string contenido = Path.Combine(carpeta, "contenido");
            Directory.CreateDirectory(contenido);
            File.WriteAllText(Path.Combine(contenido, "Welvitia.exe.config"), "nuevo");
            // The zip holds the contents of "contenido" at its root, so Welvitia.exe.config
            // extracts straight into the target folder.
            ZipFile.CreateFromDirectory(contenido, Path.Combine(carpeta, "Welvitia-10.0.0.0.zip"));
            string destino = Path.Combine(carpeta, "Update");
            Directory.CreateDirectory(destino);

            // The server answers by the last segment of the path only, so the updateclient part of
            // the address needs no matching folder.
            Assert.True(compartido.DescargarFichero(compartido.URI(servidor) + "updateclient\\Welvitia-10.0.0.0.zip", Path.Combine(destino, "update.zip")));
            compartido.DescomprimirZIP(Path.Combine(destino, "update.zip"), Path.Combine(destino, "update"));
            Assert.Equal("nuevo", File.ReadAllText(Path.Combine(destino, "update", "Welvitia.exe.config")));

            // A name with no file gets a 404, which DescargarFichero reports as false.
            Assert.False(compartido.DescargarFichero(compartido.URI(servidor) + "updateclient\\Welvitia-11.0.0.0.zip", Path.Combine(destino, "falta.zip")));
        }
    }
}
