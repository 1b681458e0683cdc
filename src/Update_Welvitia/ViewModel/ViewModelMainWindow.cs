/*
 * Runs one pass of the updater, started from the window's Loaded event, and then ends the process.
 * The constructor exits early for a second instance or the /frw switch, and records which of the
 * two executables is installed. Start reads the lowercased command line, applies /security when
 * present, and handles /plugin: and /deleteplugin. When neither of those is given, it asks the
 * update service for a newer version and installs it. Background work is queued in tareas;
 * CloseProgram waits for all of it, sets progress to 100, optionally relaunches the application
 * and always calls Environment.Exit.
 */
namespace Update_Welvitia.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.Windows;
    using Update_Welvitia.Utilidades;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Data;
    using System.IO;

    public class ViewModelMainWindow
    {
        public ObservableCollection<FrameworkElement> descargas { get; set; }

        private ProcessUpdate procedimientoUpdate;
        private List<Task> tareas = new List<Task>();

        /// <summary>
        /// Shared progress state that the constructor and every step below write to. InfoStatus
        /// exposes the same object.
        /// </summary>
        public Model.Status _status;
        public ViewModelMainWindow()
        {
            compartido.Log("Entrada");
            _status = new Model.Status();
            _status.Description = "";
            _status.ProgressBarValue = 0;
            // Runs first. MainWindow builds this view model in a field initializer, so a second
            // running copy makes CloseProgram end the process before the window appears.
            Check_OtherInstances();

            // The executable present in the install folder sets the variant. The variant decides
            // which version query is sent and which program CloseProgram relaunches.
            if (File.Exists(Path.Combine(compartido.MyDirectoryStart, "Welvitia.exe")))
            {
                procedimientoUpdate = ProcessUpdate.Welvitia;
            }
            else if (File.Exists(Path.Combine(compartido.MyDirectoryStart, "WelvitiaCDP.exe")))
            {
                procedimientoUpdate = ProcessUpdate.WelvitiaCDP;
            }

            //Comprobamos si se pasa el parámetro de crystal
            if (Environment.CommandLine.IndexOf("/frw") != -1)
            {
                compartido.Install_Crystal();
                CloseProgram(false);
            }
        }

        public Model.Status InfoStatus
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }

        private void CloseProgram(bool StartWelvitia = false)
        {
            try
            {
                // Task.WaitAll rethrows any failure of a queued task as an AggregateException,
                // e.g. a plugin archive that cannot be extracted. The catch then logs it and the
                // relaunch is skipped, but the process still exits.
                compartido.Log("Esperando a que termine todo");
                _status.Description = Properties.Resources.WaitFinish;
                //Esperamos a que se termine todas las sub-actividades
                Task.WaitAll(tareas.ToArray());

                _status.ProgressBarValue = 100;
                _status.Description = Properties.Resources.Finish;
                Task.Delay(300).Wait();

                if (StartWelvitia)
                {
                    // Any value other than ProcessUpdate.Welvitia starts the CDP executable.
                    if (procedimientoUpdate == ProcessUpdate.Welvitia)
                    {
                        compartido.InitProcess(Path.Combine(compartido.MyDirectoryStart, "Welvitia.exe"));
                    }
                    else
                    {
                        compartido.InitProcess(Path.Combine(compartido.MyDirectoryStart, "WelvitiaCDP.exe"));
                    }
                }

            }
            catch (Exception ex)
            {
                compartido.Log("CloseProgram: " + ex.Message);
            }
            // Reached on both success and error, so the process always ends here.
            Environment.Exit(0);
        }

        #region Metodos

        public async Task Start()
        {
            try
            {
                compartido.Log("Iniciando");
                bool ExistCommand = false;

                //Proceso que, por estética personalizamos la carpeta 
                tareas.Add(Task.Factory.StartNew(() =>
                {
                    compartido.PersonalizeFolder("Welvitia.exe");
                }));

                Check_Files();
                // The command line is lowercased once, so the switches match in any case and the
                // plugin and server arguments reach their handlers in lowercase.
                string parametros = Environment.CommandLine.ToLower();
                compartido.Log(parametros);

                // Order matters: the registry key is created and opened to everyone before
                // GenerateGUID reads it. An exception from GenerateGUID ends the run through the
                // catch without a relaunch.
                if (parametros.IndexOf("/security") != -1)
                {
                    _status.Description = Properties.Resources.CheckSecurity;
                    _status.ProgressBarValue += 10;
                    compartido.ActivateSecurity_Directory();
                    compartido.ActivateSecurity_Registry();
                    compartido.GenerateGUID();
                }

                if (parametros.IndexOf("/plugin:") != -1)
                {
                    // 8 is the length of "/plugin:", so everything after it, spaces included, up
                    // to the end of the command line is passed on.
                    Download_PlugIn(parametros.Substring(parametros.IndexOf("/plugin:") + 8));
                    // A plugin command skips the version check below; /security has already run by
                    // this point if it was given.
                    ExistCommand = true;
                }

                if (parametros.IndexOf("/deleteplugin") != -1)
                {
                    await ClearAllCheckPlugIn();
                    ExistCommand = true;
                }

                if (!ExistCommand)
                {
                    _status.Description = Properties.Resources.LoadConfiguration;
                    _status.ProgressBarValue += 10;
                    string addressLastServer = LoadLastServer();
                    string versionTerminal = string.Empty;

                    if (procedimientoUpdate == ProcessUpdate.Welvitia)
                    {
                        versionTerminal = compartido.FileVersion(Path.Combine(compartido.MyDirectoryStart, "Welvitia.exe"));
                    }
                    else if (procedimientoUpdate == ProcessUpdate.WelvitiaCDP)
                    {
                        versionTerminal = compartido.FileVersion(Path.Combine(compartido.MyDirectoryStart, "WelvitiaCDP.exe"));
                    }

                    compartido.Log("VersionTerminal: " + versionTerminal);

                    // /update:<address> points at another server and reports version "1". Only the
                    // text up to the next space is taken, so /update:h x gives h.
                    if (parametros.IndexOf("/update:") != -1)
                    {
                        versionTerminal = "1";
                        addressLastServer = parametros.Substring(parametros.IndexOf("/update:") + 8).Split(' ')[0];
                    }

                    compartido.Log("Endpoint: " + compartido.URI(addressLastServer) + "update.svc");

                    // The endpoint is the normalized base from URI() plus update.svc. The server
                    // class chooses the binding security from the scheme.
                    connectServer.IupdateClient client = new Update_Welvitia.server(compartido.URI(addressLastServer) + "update.svc").connection;

                    string newVersion = string.Empty;

                    if (procedimientoUpdate == ProcessUpdate.Welvitia)
                    {
                        newVersion = client.LastVersionClient(versionTerminal);

                    }
                    else if (procedimientoUpdate == ProcessUpdate.WelvitiaCDP)
                    {
                        newVersion = client.LastVersionCDP(versionTerminal);
                    }

                    // The service's answer is used as the archive name to download; an empty or
                    // whitespace answer means there is no update.
                    if (!string.IsNullOrWhiteSpace(newVersion))
                    {
                        await UpdateTerminal(addressLastServer, newVersion);
                    }
                }

                // Both command paths and the update path end here and relaunch the application.
                // The catch below exits without relaunching.
                CloseProgram(true);
            }
            catch (Exception ex)
            {
                compartido.Log("Start: " + ex.Message);
                CloseProgram();
            }
        }

        private void Check_OtherInstances()
        {
            try
            {
                //Comprobamos si ya está en ejecución
                if (System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length > 1)
                {
                    // GetProcessesByName also counts this process, so a length above 1 means
                    // another copy is running. CloseProgram then exits while tareas is still
                    // empty.
                    compartido.Log("Se cierra por existir otra instancia en ejecución: " + System.Diagnostics.Process.GetCurrentProcess().ProcessName);
                    CloseProgram();
                }
            }
            catch
            {
                //No se hace nada, entonces no tiene la aplicación todavía instalada la versión actual
            }
        }

        private void Check_Files()
        {
            _status.ProgressBarValue += 10;
            _status.Description = Properties.Resources.CheckFiles;
            tareas.Add(Task.Factory.StartNew(() =>
            {
                // Online.exe is deleted and downloaded again unless its file version string equals
                // this one exactly. This runs in the background and is awaited in CloseProgram.
                compartido.ExisteFicheroYVersion("Online.exe", "9.0.41110.0");
            }));
        }

        /// <summary>
        /// Parametros: Dominio_oServer
        /// </summary>
        /// <param name="plugIn"></param>
        private void Download_PlugIn(string plugIn)
        {
            _status.ProgressBarValue = 30;
            _status.Description = Properties.Resources.DownloadPlugIn;
            compartido.Log("Descargando PlugIn: " + plugIn);

            try
            {
                string sRutaDestino = Path.Combine(compartido.MyDirectoryStart, "Update");
                compartido.ComprobarRuta(sRutaDestino);

                // The argument splits on '#' into server URL, source folder, archive name and
                // destination root. For example, a#b#c.zip#d downloads a/b/c.zip to Update\c.zip
                // and extracts it into d\PlugIn5. With fewer than four fields the indexing throws,
                // and the catch only logs it.
                string[] sParam = plugIn.Split('#');
                //Params = URL,RutaOrigen,FicheroOrigen,Ruta de Destino.
                _status.ProgressBarValue += 30;
                compartido.DescargarFichero(Path.Combine(sParam[0], Path.Combine(sParam[1], sParam[2])), Path.Combine(sRutaDestino, sParam[2]));

                _status.ProgressBarValue += 30;
                // Extraction is queued rather than awaited, so a missing or conflicting archive
                // only surfaces in CloseProgram's WaitAll.
                tareas.Add(Task.Factory.StartNew(() =>
                {
                    compartido.DescomprimirZIP(Path.Combine(sRutaDestino, sParam[2]), Path.Combine(sParam[3], "PlugIn5"));
                }));
                return;
            }
            catch (Exception ex)
            {
                compartido.Log("Error DescargarPlugIn: " + ex.Message);
            }
        }

        private async Task ClearAllCheckPlugIn()
        {
            _status.ProgressBarValue = 30;
            _status.Description = Properties.Resources.WaitClosedWelvitia;
            // Plugins are deleted only after both executables have stopped, with polling once per
            // second and no time limit.
            await compartido.WaitClosedWelvitia();
            _status.ProgressBarValue += 30;
            _status.Description = Properties.Resources.ClearPlugIn;
            // Each subfolder of the per-user application-data folder is removed. If that folder is
            // missing, Directory.GetDirectories throws and Start's catch ends the run without
            // relaunching.
            compartido.Log("Limpiando PlugIn");
            //Ahora ya sabemos que Welvitia está cerrado y eliminamos los plugIn
            foreach (string sPlugIn in Directory.GetDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welvitia")))
            {
                compartido.Log("Borrando: " + sPlugIn);
                compartido.BorrarEstructura(sPlugIn);
            }
        }

        #endregion

        #region metodos Fundamentales

        private string LoadLastServer()
        {
            string sServer = string.Empty;

            try
            {
                DataSet DS = new DataSet();

                //Se recupera el diccionario
                DS.ReadXml(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welvitia"), "Server.xml"));

                // A file without a Servers table makes the indexer return null and throw, which
                // lands in the fallback. A Servers table with no rows leaves the result empty.
                if (DS.Tables.Count > 0 && DS.Tables["Servers"].Rows.Count > 0)
                {
                    DataView DV = new DataView(DS.Tables["Servers"]);
                    // Prefers the first row flagged LastActive. If there is none, or its URI is
                    // empty, the first row's URI is used instead.
                    DV.RowFilter = "LastActive=True";

                    if (DV.Count > 0)
                    {
                        sServer = DV[0]["URI"].ToString();
                    }

                    if (string.IsNullOrEmpty(sServer))
                    {
                        sServer = DS.Tables["Servers"].Rows[0]["URI"].ToString();
                    }
                }
            }
            catch
            {
                // Any read failure, including a missing Server.xml, selects the fixed default
                // host.
                sServer = "cloud.vendor.example";
            }

            return sServer;
        }
             
        private async Task UpdateTerminal(string addressLastServer, string fileUpdate)
        { 
            //Preparamos y subprocesos
            _status.ProgressBarValue = 30;
            _status.Description = Properties.Resources.DownloadUpdateTerminal;

            string sRutaDestino = Path.Combine(compartido.MyDirectoryStart, "Update");

            compartido.ComprobarRuta(sRutaDestino);

            // The timestamp gives each run its own archive name and extraction folder inside
            // Update.
            string sFicheroDestino = "update_" + DateTime.Now.ToString("yyyyMMddhhmmss");
            //Aquí descargamos el fichero.

            _status.ProgressBarValue += 10;
            // The archive is fetched from <base>updateclient/<name>. A failed download is only
            // logged; the extraction on the next step then throws, and the update ends through
            // Start's catch without a relaunch.
            compartido.DescargarFichero(compartido.URI(addressLastServer) + "updateclient\\" + fileUpdate, Path.Combine(sRutaDestino, sFicheroDestino) + ".zip");

            _status.ProgressBarValue += 10;
            compartido.DescomprimirZIP(Path.Combine(sRutaDestino, sFicheroDestino) + ".zip", Path.Combine(sRutaDestino, sFicheroDestino));

            //Ahora tenemos que cerrar la ventana de Welvitia
            _status.ProgressBarValue += 10;
            _status.Description = Properties.Resources.WaitClosedWelvitia;
            // Download and extraction happen before this wait and copying after it, so the running
            // programs only need to be closed while files are replaced.
            await compartido.WaitClosedWelvitia();
 
            //Aquí cambiamos los ficheros.
            _status.ProgressBarValue += 10;
            _status.Description = Properties.Resources.CopyFiles;
            // Copies the extracted tree, subfolders included, over the install folder. A file that
            // still fails after five attempts aborts the update.
            compartido.CopiarEstructura(Path.Combine(sRutaDestino, sFicheroDestino), compartido.MyDirectoryStart);

            //Ahora tenemos que borrar la carpeta con todo lo descomprimido.
            _status.ProgressBarValue += 10;
            // Removes the whole Update folder, including both the zip and the extracted copy.
            compartido.BorrarEstructura(sRutaDestino);
        }

        #endregion

    }
}
