/*
 * Static helpers that the view model calls for each disk, network, registry and process step of an
 * update. DescargarFichero downloads files and DescomprimirZIP unpacks archives. CopiarEstructura
 * and CopiarFicheros then copy the unpacked tree over the install folder, retrying a failing copy
 * after WaitClosedWelvitia sees the application's processes gone, and BorrarEstructura removes the
 * staging tree. Local paths are rooted at MyDirectoryStart, and registry paths at RegistryKey()
 * under HKEY_LOCAL_MACHINE. Many helpers catch their own errors and log or ignore them, while the
 * copy helpers rethrow so that a failed copy aborts the update.
 */
namespace Update_Welvitia.Utilidades
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Diagnostics;
    using System.Net;
    using System.Threading.Tasks;
    using System.Management;
    using Microsoft.Win32;
    using System.Security.AccessControl;
    using System.Security.Principal;

    public class compartido
    {
        #region Constants

        /// <summary>
        /// Format string for the complements download location. {0} receives a bare file name, as
        /// passed by ExisteFicheroYVersion and Install_Crystal.
        /// </summary>
        private const string PathDownloadComplements = "http://download.vendor.example/complements/{0}";

        #endregion

        #region Metodos Fundamentales

        public static string MyDirectoryStart
        {
            get
            {
                // Base directory of the running application. Every local path here and in the view
                // model is built from it, including update.log, desktop.ini and the Update staging
                // folder.
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public static void Log(string sTexto)
        {
            try
            {
                // Logging is opt-in: unless the Welvitia_Log environment variable is exactly "1",
                // the call returns without touching the disk. Null or empty text is also ignored.
                if (Environment.GetEnvironmentVariable("Welvitia_Log") != "1")
                {
                    return; //No se decide crear el fichero log
                }

                if (!string.IsNullOrEmpty(sTexto))
                {
                    // The file is opened in append mode and closed on each call, so a line is on
                    // disk before a later Environment.Exit. The empty catch means a failed write
                    // never reaches the caller.
                    StreamWriter log = new StreamWriter(Path.Combine(MyDirectoryStart, "update.log"), true);
                    log.WriteLine(DateTime.Now.ToString() + ": " + sTexto);
                    log.Close();
                }
            }
            catch
            {
            }
        }

        public static void ExisteFicheroYVersion(string fichero, string version, bool descargarVersion = true)
        {
            try
            {
                string MyFile = Path.Combine(MyDirectoryStart, fichero);

                if (ExisteFichero(MyFile))
                {
                    FileVersionInfo fileV = FileVersionInfo.GetVersionInfo(MyFile);

                    Log(string.Format("Buscando fichero {0} con versión {1}, se encuentra la versión {2}", fichero, version, fileV.FileVersion));

                    // This is an exact string comparison against FileVersionInfo.FileVersion. A
                    // file with the same numbers written differently, or with no version resource
                    // (null), counts as different and is deleted.
                    if (fileV.FileVersion != version)
                    {
                        //Primero borramos el fichero
                        //Ahora descargamos y descomprimimos el fichero que hay que actualizar.
                        Log("Se borra el fichero: " + MyFile);
                        File.Delete(MyFile);
                    }
                }

                // This check runs whether or not the delete happened. A missing file and a
                // just-deleted one both lead to a download to the same path when descargarVersion
                // is true, and a failed download is only logged inside DescargarFichero.
                if (!ExisteFichero(MyFile) & descargarVersion)
                {
                    DescargarFichero(string.Format(PathDownloadComplements, fichero), MyFile);
                }
            }
            catch (Exception ex)
            {
                Log("Error ExisteFicheroYVersion: " + ex.Message);
            }
        }

        public static string FileVersion(string file)
        {
            try
            {
                FileVersionInfo fileV = FileVersionInfo.GetVersionInfo(file);
                return fileV.FileVersion;
            }
            catch
            {
                // "1" is the version reported for a missing or unreadable file. The /update:
                // switch in the view model sends the same value to the server.
                return "1"; //No encuentra el fichero
            }
        }

        public static bool DescargarFichero(string sURLDescarga, string sRutaLocal)
        {
            try
            {
                // Callers build URLs with Path.Combine, which inserts backslashes. For example,
                // plugin parts a, b and c.zip arrive as a\b\c.zip and are requested as a/b/c.zip.
                sURLDescarga = sURLDescarga.Replace("\\", "/");
                Log(string.Format("Descargando [{0}] en [{1}]", sURLDescarga, sRutaLocal));
                WebClient wcDownload = new WebClient();
                // Synchronous download that writes to sRutaLocal. Any failure becomes a logged
                // false, and only Install_Crystal checks that result.
                wcDownload.DownloadFile(sURLDescarga, sRutaLocal);
                Log("Fin descarga " + sRutaLocal);
                return (true);
            }
            catch (Exception ex)
            {
                Log("DescargarFichero: " + ex.Message);
                return (false);
            }
        }

        public static void DescomprimirZIP(string FicheroZIP, string RutaDestino)
        {
            //Aquí tenemos que comprobar que existe la ruta.
            ComprobarRuta(RutaDestino);
            // ExtractToDirectory throws when a file it would write already exists, and nothing
            // here catches, so the exception reaches the caller. UpdateTerminal's timestamped
            // folder name gives each run a new target.
            ZipFile.ExtractToDirectory(FicheroZIP, RutaDestino);
        }

        public static bool ExisteFichero(string sFichero)
        {
            return File.Exists(sFichero);
        }

        public static void ComprobarRuta(string sDirectorio)
        {
            try
            {
                // CreateDirectory builds every missing parent folder and does nothing when the
                // folder already exists.
                Directory.CreateDirectory(sDirectorio);
            }
            catch (Exception ex)
            {
                // The type name is compared exactly, so subclasses of IOException also take the
                // retry branch. The retry uses the text before the first backslash, e.g. C:\a\b is
                // retried as C:.
                if (ex.GetType().ToString() != "System.IO.IOException")
                {
                    //Se intenta crear la estructura completa
                    ComprobarRuta(sDirectorio.Substring(0, sDirectorio.IndexOf("\\")));
                }
            }
        }

        /// <summary>
        /// Copia todos los directorios y sub-directorios de una carpeta origen a una carpeta destino
        /// </summary>
        /// <param name="sOrigen">Ruta de la carpeta origen</param>
        /// <param name="sDestino">Ruta de la carpeta destino</param>
        public static void CopiarEstructura(string sOrigen, string sDestino)
        //Debe de copiar el directorio origen en el directorio de destino
        {
            // Directory.GetDirectories returns full paths that begin with sOrigen, so removing
            // sOrigen.Length + 1 characters leaves just the subfolder name, provided sOrigen has
            // no trailing separator. For origin U\x and subfolder U\x\bin the name is bin, which
            // is recreated under sDestino and then handled recursively.
            try
            {
                //Primero copiamos todos los directorios del directorio actual
                CopiarFicheros(sOrigen, sDestino);

                //Ahora copiamos los directorios
                foreach (string sFolder in Directory.GetDirectories(sOrigen))
                {
                    //Obtenemos el directorio de destino
                    string sCuentaFolder = sFolder.Substring(sOrigen.Length + 1);

                    //Hay que crear el directorio destino dentro del actual.
                    ComprobarRuta(Path.Combine(sDestino, sCuentaFolder));

                    //Volvemos a copiar los ficheros del directorio actual al actual
                    CopiarFicheros(Path.Combine(sOrigen, sCuentaFolder), Path.Combine(sDestino, sCuentaFolder));

                    //Llamada recursiva.
                    CopiarEstructura(Path.Combine(sOrigen, sCuentaFolder), Path.Combine(sDestino, sCuentaFolder));
                }
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so UpdateTerminal, and through it Start, see
                // the failure; Start's catch then exits without relaunching the application.
                Log("Error CopiarEstructura: " + ex.Message);
                throw;
            }
        }

        public static void CopiarFicheros(string sOrigen, string sDestino)
        {
            try
            {
                //Hay que crear el directorio destino dentro del actual.
                ComprobarRuta(sDestino);

                //Recorremos todos los ficheros del directorio origen
                foreach (string sFichero in Directory.GetFiles(sOrigen + "\\"))
                {
                    //Metemos un do ... while
                    bool bCopiado = false;
                    // Each file gets at most five copy attempts, and iIntentos counts the
                    // failures. After failures one to four, the loop blocks until the
                    // application's processes have exited and then copies again; the fifth failure
                    // rethrows.
                    int iIntentos = 0;

                    do
                    {
                        // Set before each attempt; only the catch clears it to request another
                        // pass.
                        bCopiado = true;

                        try
                        {
                            Log("Copiando fichero: " + Path.Combine(sOrigen, Path.GetFileName(sFichero)));
                            //Copiamos el fichero en el directorio de destino
                            System.IO.File.Copy(Path.Combine(sOrigen, Path.GetFileName(sFichero)), Path.Combine(sDestino, Path.GetFileName(sFichero)), true);
                        }
                        catch (Exception ex)
                        {
                            //Hacemos lo que sea pero no seguimos.
                            Log("Error copiando fichero: " + sOrigen + " " + ex.Message);
                            if (++iIntentos == 5)
                                throw;
                            // Blocks this thread on the async wait. WaitClosedWelvitia always
                            // takes at least one second, so each retry is spaced by at least that
                            // long.
                            WaitClosedWelvitia().Wait();
                            bCopiado = false;
                        }
                    } while (bCopiado == false);
                }
            }
            catch (Exception ex)
            {
                Log("Error copiando fichero: " + sOrigen);
                // Rethrows to CopiarEstructura, which logs the error again and rethrows it in
                // turn.
                throw ex;
            }
        }

        public static void BorrarEstructura(string sDirectorio)
        {
            try
            {
                //Primero borramos ficheros
                foreach (string sFichero in Directory.GetFiles(sDirectorio + "\\"))
                {
                    // The try wraps the whole loop, so the first file that cannot be deleted stops
                    // deletion of the remaining files at this level without any log entry.
                    File.Delete(sFichero);
                }
            }
            catch
            {
            }

            //Luego borramos los directorios.
            foreach (string sFolder in Directory.GetDirectories(sDirectorio))
            {
                try
                {
                    // Directory.Delete without the recursive flag only removes an empty folder.
                    // When it throws, the recursive call empties the folder and deletes it as its
                    // own last step.
                    Directory.Delete(sFolder);
                }
                catch
                {
                    BorrarEstructura(sFolder);
                }
            }

            try
            {
                // Removes sDirectorio itself once it is empty, ignoring failures. The
                // GetDirectories loop above is not guarded, so a missing sDirectorio throws to the
                // caller.
                Directory.Delete(sDirectorio);
            }
            catch
            {
            }

        }

        public static async Task WaitClosedWelvitia()
        {
            Log("Esperando cierre Welvitia");
            bool bWelvitiaFound = true;
            //Primero esperamos a que los procesos de Welvitia terminen.
            do
            {
                //Lo metemos todo dentro de un try control porque al no estar en ejecución da un error.
                try
                {
                    // The loop polls once per second until no process named Welvitia or
                    // WelvitiaCDP remains, and it has no timeout. The delay follows each check, so
                    // the method always takes at least one second, and a failed process query
                    // leaves the flag set so polling continues.
                    if (Process.GetProcessesByName("Welvitia").Length + Process.GetProcessesByName("WelvitiaCDP").Length == 0)
                    {
                        bWelvitiaFound = false;
                    }
                }
                catch
                {
                    //No se hace nada
                }
                //Ponemos una espera de 1 segundo para que no sobrecargue la máquina
                await Task.Delay(1000);
            } while (bWelvitiaFound == true);
            Log("Fin espera cierre Welvitia");
        }

        public static void ActivateSecurity_Directory()
        {
            try
            { 
                Log("Activando la seguridad directorio");
                // The world SID is translated to an NTAccount. The rule grants full control on the
                // install folder and, through both inheritance flags, on every file and subfolder
                // below it.
                IdentityReference everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount));
                DirectorySecurity ds = Directory.GetAccessControl(MyDirectoryStart);
                ds.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(MyDirectoryStart, ds);
            }
            catch (Exception ex)
            {
                Log("Error activando permisos directorio: " + ex.Message);
            }
        }

        public static void ActivateSecurity_Registry()
        {
            //Ahora activamos la seguridad del registro.
            Log("Activando la seguridad registro");
            try
            {
                RegistryKey rkRegistro;
                // Opens HKEY_LOCAL_MACHINE\<RegistryKey()>\Welvitia for writing and creates it
                // when OpenSubKey returns null. GenerateGUID later opens this same key.
                rkRegistro = Registry.LocalMachine.OpenSubKey(RegistryKey() + @"\Welvitia", true);

                if (rkRegistro == null)
                {
                    //Entonces no existe y hay que crearla
                    rkRegistro = Registry.LocalMachine.CreateSubKey(RegistryKey() + @"\Welvitia");
                }

                // ACL failures here are swallowed, so the key is still closed. Only errors from
                // opening or creating the key are logged.
                try
                {
                    //Evidentemente, suponemos que tenemos permisos de SuperAdministrador
                    //Ponemos control total a la clave en el registro si es posible.
                    IdentityReference everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount));
                    RegistrySecurity rs = rkRegistro.GetAccessControl();
                    rs.AddAccessRule(new RegistryAccessRule(everyone, RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                    rkRegistro.SetAccessControl(rs);

                }
                catch
                {
                    //No se hace nada, no es necesario poner estos permisos.
                }

                rkRegistro.Close();
            }
            catch (Exception ex)
            {
                Log("Error activando permisos registro: " + ex.Message);
            }
        }

        public static void GenerateGUID()
        {
            RegistryKey rkRegistro;
            // There is no try block. OpenSubKey returns null for a missing key and the next line
            // then throws to the caller. Start calls this after ActivateSecurity_Registry, which
            // creates the key.
            rkRegistro = Registry.LocalMachine.OpenSubKey(RegistryKey() + @"\Welvitia", false);

            string cId = rkRegistro.GetValue("IdTerminal", "").ToString();

            rkRegistro.Close();
            //Si el identificador esta vacio lo recalculamos
            if (string.IsNullOrWhiteSpace(cId))
            {
                cId = new Entities.cGUID().Id;
                rkRegistro = Registry.LocalMachine.OpenSubKey(RegistryKey() + @"\Welvitia", true);
                rkRegistro.SetValue("IdTerminal", cId);
                rkRegistro.Close();
            }
        }

        public static void Install_Crystal()
        {
            //Comprobamos la versión de Crystal 2008
            if (string.IsNullOrEmpty(ComprobarCrystal2008()))
            {
                string nombreFichero = "CRRuntime_12_5_mlb.msi";
                //El fichero no existe en el de directorio actual, lo descargamos y descomprimimos
                if (!File.Exists(Path.Combine(MyDirectoryStart, nombreFichero)))
                {
                    //No existe el fichero lo descargamos del servidor
                    if (!DescargarFichero(string.Format(PathDownloadComplements, nombreFichero), Path.Combine(MyDirectoryStart, nombreFichero)))
                        return;
                }
                Log("MsiExec.exe /i \"" + Path.Combine(MyDirectoryStart, nombreFichero) + "\" /qr");
                Process process = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "MsiExec.exe",
                        Arguments = "/i \"" + Path.Combine(MyDirectoryStart, nombreFichero) + "\" /qr"
                    }
                };
                // msiexec /i installs the package with the /qr reduced interface. WaitForExit
                // blocks until it finishes, and the constructor then closes the program.
                process.Start();
                process.WaitForExit();
            }
        }

        public static void InitProcess(string file)
        {
            Process.Start(file);
        }

        /// <summary>
        /// Función que comprueba si Crystal ya está instalado en el sistema para evitar tener que instalarlo
        /// </summary>
        /// <returns>La versión instalada en caso de estar instalado</returns>
        public static string ComprobarCrystal2008()
        {
            try
            {
                RegistryKey rkRegistro;
                rkRegistro = Registry.LocalMachine.OpenSubKey(RegistryKey() + @"\Business Objects\Suite 12.0\Components\ActiveXViewer", false);

                // A missing key leaves rkRegistro null, so GetValue throws. The catch turns that,
                // and any other error, into an empty string.
                string cVersion = rkRegistro.GetValue("Version", "").ToString();

                rkRegistro.Close();

                return cVersion;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static void PersonalizeFolder(string fichero)
        {
            string directorio = MyDirectoryStart;
            string fichero_ini = Path.Combine(directorio, "desktop.ini");

            try
            {
                // A StreamWriter without append overwrites any existing desktop.ini. IconResource
                // names the given file in the install folder, with icon index 0.
                using (StreamWriter INIWriter = new StreamWriter(fichero_ini))
                {
                    INIWriter.WriteLine("[.ShellClassInfo]");
                    INIWriter.WriteLine("IconResource={0},0", Path.Combine(directorio, fichero));
                    INIWriter.Close();
                }

                DirectoryInfo directoryInfo = new DirectoryInfo(directorio);
                // Explorer reads desktop.ini only for folders marked system or read-only, so the
                // folder gets the System attribute. The ini file itself is then hidden.
                directoryInfo.Attributes |= FileAttributes.System;

                File.SetAttributes(fichero_ini, File.GetAttributes(fichero_ini) | FileAttributes.Hidden);
            }
            catch { }
        }

        public static string RegistryKey()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                // On a 64-bit OS, HKEY_LOCAL_MACHINE lookups are directed under the Wow6432Node
                // subtree used for 32-bit programs.
                return @"Software\Wow6432Node";
            }
            else
            {
                return @"Software";
            }
        }

        public static string URI(string uri)
        {
            uri = uri.Trim();
            uri = uri.Replace("\\", "/");
            if (uri.EndsWith(".asmx"))
                uri = uri.Substring(0, uri.LastIndexOf("/"));
            if (uri.EndsWith(".svc"))
                uri = uri.Substring(0, uri.LastIndexOf("/"));
            // The aliquoserver segment is only added on this branch, and only when it is absent
            // (checked case-insensitively). An address that already ends in a slash is kept as
            // given apart from the scheme, so h/ stays h/.
            if (!uri.EndsWith("/"))
            {
                uri += "/";
                if (uri.ToLower().IndexOf("aliquoserver") == -1)
                {
                    uri += "aliquoserver";
                }
            }
            if (!uri.EndsWith("/"))
                uri += "/";
            if (!uri.ToLower().StartsWith("http://") && !uri.ToLower().StartsWith("https://"))
                uri = "http://" + uri;
            return uri;
        }
        #endregion
    }
}
