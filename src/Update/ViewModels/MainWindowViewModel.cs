/*
 * Runs the updater's single pass. The constructor picks the update procedure from which executable
 * sits in the start folder. Start then checks required files and runtimes, asks the update service
 * for a newer version, downloads it and unpacks it over the install folder, runs any pending
 * runtime installers, optionally relaunches the application, and always ends the process.
 * Downloads appear as DownloadFileUserControl items in StackList among timestamped messages, and
 * taskCount counts unfinished work that Start polls down to zero. installing_Crystal and
 * installing_WebView move through 0 (not needed), 1 (needed), 2 (installer launched) and 3
 * (finished).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Update.connectServer;
using Update.Shared;
using Update.UserControls;

namespace Update.ViewModels
{
    class MainWindowViewModel : BindableBase
    {
        /// <summary>
        /// Raised before each download or update step starts and lowered when it ends; Start waits
        /// in a 200 ms loop until it is zero.
        /// </summary>
        private int taskCount;
        /// <summary>
        /// Folder and extension-less zip name of the current update. UpdateTerminal sets them and
        /// FileDownload_Completed and UpdateTerminal_Completed read them back, so a later
        /// UpdateTerminal call would overwrite them.
        /// </summary>
        private string pathSource;
        private string fileTarget;
        /// <summary>
        /// Installer state: 0 not needed, 1 needed, 2 launched, 3 done. Start only launches and
        /// waits when the value is above 0.
        /// </summary>
        private int installing_WebView;
        private int installing_Crystal;

        /// <summary>
        /// If neither executable is present, procedimientoUpdate is left unchanged here, and Start
        /// asks the service for a version only when it holds one of these two values.
        /// </summary>
        public MainWindowViewModel()
        {
            //Construimos el stack
            StackList = new ObservableCollection<Object>();

            //Comprobamos otras instancias
            Check_OtherInstances();

            //Comprobamos el tipo de procedimiento
            if (File.Exists(Path.Combine(Shared.shared.MyDirectoryStart,"Welvitia.exe")) == true)
            {
                Shared.shared.procedimientoUpdate = ProcessUpdate.Welvitia;
            }
            else if (File.Exists(Path.Combine(Shared.shared.MyDirectoryStart, "WelvitiaCDP.exe")) == true)
            {
                Shared.shared.procedimientoUpdate = ProcessUpdate.WelvitiaCDP;
            }
        }

        /// <summary>
        /// Holds message TextBlocks and download controls in the order they were added. Handlers
        /// running on other threads add to it through the dispatcher.
        /// </summary>
        public ObservableCollection<Object> StackList { get; set; }

        /// <summary>
        /// Being async void, the caller gets no task back, so errors are caught and shown here. The
        /// finally block ends the process with exit code 0 on success and failure alike.
        /// </summary>
        public async void Start(Window mainWindow)
        {
            try
            {
                Shared.shared.window = mainWindow;
                Shared.shared.Log("Iniciando");
                MessageStack(Properties.Resources.Starting);
                //Comprobaciones de ficheros precisos
                Check_Files();

                // Lowercased once so every switch test below ignores case; the server taken from
                // /update: is therefore lowercased too.
                string parameters = Environment.CommandLine.ToLower();
                Shared.shared.Log(parameters);

                //Traemos la aplicación al frente
                if (parameters.Contains("/msiinstall") == true)
                {
                    mainWindow.Topmost = true;
                }

                //Si existe el parametro /security
                if(parameters.Contains("/security") == true)
                {
                    MessageStack(Properties.Resources.CheckSecurity);

                    Shared.shared.ActivateSecurity_Directory();
                    Shared.shared.ActivateSecurity_Registry();
                }

                // An ApplicationException from GenerateGUID is shown and held on screen for 5 s.
                // Any other exception is only reported. Neither one stops the update.
                int error = 0;
                ApplicationException excepcion = null;

                try
                {
                    Shared.shared.GenerateGUID();
                }
                catch (ApplicationException ex)
                {
                    excepcion = ex;
                    error = 1;
                }
                catch (Exception ex)
                {
                    MessageStack("Error GenerateGUID: " + ex.Message);
                    Shared.shared.Log("Error GenerateGUID: " + ex.Message);
                }

                //Error tratado
                if (error == 1)
                {
                    MessageStack(excepcion.Message);
                    await Task.Delay(5000);
                }

                //Borramos full PlugIn
                if (parameters.Contains("/deleteplugin") == true)
                {
                    // Awaited, so plug-in folders are cleared before the version check starts.
                    await ClearAllCheckPlugIn();
                }

                //Cargamos el LastServer
                MessageStack(Properties.Resources.LoadConfiguration);
                string addressLastServer = LoadLastServer();
                string VersionTerminal = string.Empty;

                //Cargamos la versión del cliente
                VersionTerminal = Shared.shared.FileVersion(Path.Combine(Shared.shared.MyDirectoryStart, Shared.shared.EXEname()));
                Shared.shared.Log("VersionTerminal: " + VersionTerminal);

                //Update especifico
                if(parameters.Contains("/update:") == true)
                {
                    VersionTerminal = "1";
                    // Takes the text after the 8-character "/update:" up to the next space, so
                    // "/update:srv1 /x" gives "srv1". Version "1" is then sent in place of the
                    // installed one.
                    addressLastServer = parameters.Substring(parameters.IndexOf("/update:") + 8).Split(' ')[0];
                }

                Shared.shared.Log("Endpoint: " + Shared.shared.URI(addressLastServer) + "update.svc");

                //Comprobamos la última versión publicada
                IupdateClient connection = new Server(Shared.shared.URI(addressLastServer) + "update.svc").connection;
                String lastVersionWelvitia = String.Empty;
                if(Shared.shared.procedimientoUpdate == ProcessUpdate.Welvitia)
                {
                    lastVersionWelvitia = connection.LastVersionClient(VersionTerminal);
                }
                else if(Shared.shared.procedimientoUpdate == ProcessUpdate.WelvitiaCDP)
                {
                    lastVersionWelvitia = connection.LastVersionCDP(VersionTerminal);
                }

                //Si lastVersionWelvitia tiene valor quiere decir que es superior y se actualiza
                if (string.IsNullOrWhiteSpace(lastVersionWelvitia) != true)
                {
                    // A non-empty reply is the name of the file to fetch from the updateclient
                    // path of the same server.
                    UpdateTerminal(addressLastServer, lastVersionWelvitia);
                }
                else
                {
                    //Mensaje de actualizado
                    MessageStack(Properties.Resources.WelvitiaUpdated);
                }

                //Esperamos a que finalize la tarea
                while (taskCount > 0) { await Task.Delay(200); }

                //Antes de cerrar, lanzo el instalador del crystal si es preciso
                if(installing_Crystal > 0)
                {
                    // Installers run only after every download has finished, since their files may
                    // be among them. Under /msiinstall no installer starts and the state goes
                    // straight to 3.
                    CrystalDownload_Installing(parameters.Contains("/msiinstall") == false);
                    while (installing_Crystal != 3) { await Task.Delay(500); }
                }

                //Antes de cerrar, lanzo el instalador del Webview2Runtime si es preciso
                if (installing_WebView > 0)
                {
                    // Runs only after the installing_Crystal wait has ended, so the two installers
                    // never run at the same time.
                    WebView2Download_Installing(parameters.Contains("/msiinstall") == false);
                    while (installing_WebView != 3) { await Task.Delay(500); }
                }

                Shared.shared.PersonalizeFolder(Shared.shared.EXEname());
                //Mostrar los resultados
                await Task.Delay(3000);
                //Lanzamos en archivo nuevo
                if (parameters.Contains("/msiinstall") == false)
                {
                    Shared.shared.InitProcess(Path.Combine(Shared.shared.MyDirectoryStart, Shared.shared.EXEname()));
                }
                parameters = null;
            }
            catch (Exception ex)
            {
                MessageStack("Start: " + ex.Message);
            }
            finally
            {
                //Cerramos aplicación Update
                Environment.Exit(0);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Only logs when another process has the same name, and any error while reading the
        /// process list is ignored.
        /// </summary>
        private void Check_OtherInstances()
        {
            try
            {
                //Comprobamos que no haya varios procesos
                if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
                {
                    Shared.shared.Log("Se cierra por existir otra instancia en ejecución: " + Process.GetCurrentProcess().ProcessName);
                }
            }
            catch { }
        }

        /// <summary>
        /// Each message is logged and also added to StackList as a 20-pixel TextBlock prefixed with
        /// the local time. It creates a UI element, so it must run on the window's thread.
        /// </summary>
        private void MessageStack(string message)
        {
            //Añadir un mensaje al stack y aplicar estilo
            TextBlock label = new TextBlock();
            label.Text = DateTime.Now.ToString("HH:mm:ss") + ": " + message;
            label.Height = 20;
            label.VerticalAlignment = VerticalAlignment.Center;
            Shared.shared.Log(label.Text);

            StackList.Add(label);
        }

        /// <summary>
        /// taskCount is raised before the download starts and lowered in FileDownload_Completed.
        /// The progress control is added before File is called, so it shows while connecting.
        /// </summary>
        private void DownloadFile(Uri URI, string path, string name, string description)
        {
            taskCount++;

            //Descargar un archivo
            DownloadFileUserControl newFile = new DownloadFileUserControl();
            newFile.Completed += FileDownload_Completed;
            StackList.Add(newFile);
            newFile.File(URI, path, name, description);
        }

        /// <summary>
        /// Runs after success and after failure, since cancellation raises nothing. Only an
        /// error-free download whose name is fileTarget plus ".zip" triggers unpacking.
        /// </summary>
        private void FileDownload_Completed(object sender, EventArgs e)
        {
            //Descarga completada o con error
            DownloadFileUserControl control = (DownloadFileUserControl)sender;
            Exception error = ((System.ComponentModel.AsyncCompletedEventArgs)e).Error;
            MessageStack(error == null ? string.Format(Properties.Resources.Completed, control.Description) : error.Message);

            //Borrar barra de progreso
            StackList.Remove(control);

            //Si es Welvitia ejecutamos el update
            if (error == null && control.FileName == fileTarget + ".zip")
            {
                // UpdateTerminal_Completed is async void, so the decrement below runs as soon as
                // it first awaits or returns. The separate count taken in UpdateTerminal keeps
                // Start waiting until copying is done.
                UpdateTerminal_Completed();
            }
            taskCount--;
        }

        private void Check_Files()
        {
            //Comprobamos que exista la ruta myDirectorySupport y que tenga la versión
            if (Shared.shared.ExisteFicheroYVersion(Shared.shared.FileSupport, "9.0.7.0") == false)
            {
                MessageStack(string.Format(Properties.Resources.Updating, Properties.Resources.SupportFile));
                DownloadFile(new Uri(String.Format(Shared.shared.PathDownloadComplements, Shared.shared.FileSupport)), Shared.shared.MyDirectoryStart, Shared.shared.FileSupport, Properties.Resources.SupportFile);
            }

            //Comprobamos el Runtime Crystal 2010 sólo en ejecución Welvitia
            if(Shared.shared.procedimientoUpdate == ProcessUpdate.Welvitia)
            {
                CheckInstall_Crystal();
                CheckInstall_WebView2();
            }
        }

        #region Comprobar e instalar el Runtime Crystal 2010
        /// <summary>
        /// An empty result from ComprobarCrystal2010 means the runtime must be installed. The state
        /// then becomes 1 and the installer is downloaded unless it is already in the start folder.
        /// Otherwise a leftover installer file is deleted. The install itself waits for Start.
        /// </summary>
        private void CheckInstall_Crystal()
        {
            if(string.IsNullOrEmpty(Shared.shared.ComprobarCrystal2010()) == true)
            {
                this.installing_Crystal = 1;

                MessageStack(string.Format(Properties.Resources.Updating, Properties.Resources.CrystalRuntime));

                //Verificamos si el fichero ya está descargado
                if (File.Exists(Path.Combine(Shared.shared.MyDirectoryStart, Shared.shared.FileInstallCrystal)) == false)
                {
                    //Fichero de suficiente entidad
                    DownloadFile(new Uri(String.Format(Shared.shared.PathDownloadComplements, Shared.shared.FileInstallCrystal)), Shared.shared.MyDirectoryStart, Shared.shared.FileInstallCrystal, Properties.Resources.CrystalRuntime);
                }
                return;
            }
            else
            {
                //En el caso de estar instalado borramos el fichero de descarga si existiera
                if (File.Exists(Path.Combine(Shared.shared.MyDirectoryStart, Shared.shared.FileInstallCrystal)) == true)
                {
                    Shared.shared.Log($"Borrando {Shared.shared.FileInstallCrystal}");
                    File.Delete(Path.Combine(Shared.shared.MyDirectoryStart, Shared.shared.FileInstallCrystal));
                }
            }
        }

        /// <summary>
        /// With StartInstall false, only the state moves to 3. Otherwise msiexec installs the
        /// downloaded package with /qr, and EnableRaisingEvents lets Exited fire so the handler can
        /// set 3.
        /// </summary>
        private void CrystalDownload_Installing(bool StartInstall)
        {
            this.installing_Crystal = 2;
            if (StartInstall == true)
            {
                Shared.shared.Log("MsiExec.exe /i \"" + Path.Combine(Shared.shared.MyDirectoryStart, Shared.shared.FileInstallCrystal) + "\" /qr");
                MessageStack(string.Format(Properties.Resources.Installing, Properties.Resources.CrystalRuntime));

                Process newCrystal = new Process();
                newCrystal.StartInfo.FileName = "MsiExec.exe";
                newCrystal.StartInfo.Arguments = "/i \"" + Path.Combine(Shared.shared.MyDirectoryStart, Shared.shared.FileInstallCrystal) + "\" /qr";
                newCrystal.EnableRaisingEvents = true;
                newCrystal.Exited += CrystalDownload_Completed;
                newCrystal.Start();
            }
            else
            {
                //No hay que instalar pero aún así actualizo
                this.installing_Crystal = 3;
            }
        }

        private void CrystalDownload_Completed(object sender, EventArgs e)
        {
            //Exited llega en otro hilo: el mensaje se añade en el de la ventana
            Application.Current.Dispatcher.Invoke(() => MessageStack(string.Format(Properties.Resources.Updated, Properties.Resources.CrystalRuntime)));
            this.installing_Crystal = 3;
        }
        #endregion

        #region Comprobar e instalar el Runtime WebView2
        /// <summary>
        /// Here a true result from ComprobarWebView2 means an install is needed. The states and the
        /// download-or-delete handling match the installing_Crystal check.
        /// </summary>
        private void CheckInstall_WebView2()
        {
            if(Shared.shared.ComprobarWebView2() == true)
            {
                this.installing_WebView = 1;

                MessageStack(string.Format(Properties.Resources.Updating, Properties.Resources.WebView2Runtime));

                //Verificamos si el fichero ya está descargado
                if (File.Exists(Path.Combine(Shared.shared.MyDirectoryStart, Shared.shared.FileWebView2)) == false)
                {
                    //Fichero de suficiente entidad
                    DownloadFile(new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703"), Shared.shared.MyDirectoryStart, Shared.shared.FileWebView2, Properties.Resources.WebView2Runtime);
                }
                return;
            }
            else
            {
                //En el caso de estar instalado borramos el fichero de descarga si existiera
                if (File.Exists(Path.Combine(Shared.shared.MyDirectoryStart, Shared.shared.FileWebView2)) == true)
                {
                    Shared.shared.Log($"Borrando {Shared.shared.FileWebView2}");
                    File.Delete(Path.Combine(Shared.shared.MyDirectoryStart, Shared.shared.FileWebView2));
                }
            }
        }

        /// <summary>
        /// UseShellExecute must be true for the "runas" verb, which asks Windows to start the
        /// installer elevated. Exited then sets the state to 3.
        /// </summary>
        private void WebView2Download_Installing(bool StartInstall)
        {
            this.installing_WebView = 2;
            if (StartInstall == true)
            {
                Shared.shared.Log(Path.Combine(Shared.shared.MyDirectoryStart, Shared.shared.FileWebView2));
                MessageStack(string.Format(Properties.Resources.Installing, Properties.Resources.WebView2Runtime));

                Process newWebView = new Process();
                newWebView.StartInfo.FileName = Path.Combine(Shared.shared.MyDirectoryStart, Shared.shared.FileWebView2);
                newWebView.StartInfo.Arguments = "/install";
                newWebView.StartInfo.UseShellExecute = true;
                newWebView.StartInfo.Verb = "runas";

                newWebView.EnableRaisingEvents = true;
                newWebView.Exited += WebView2Download_Completed;
                newWebView.Start();
            }
            else
            {
                //No hay que instalar pero aún así actualizo
                this.installing_WebView = 3;
            }
        }

        private void WebView2Download_Completed(object sender, EventArgs e)
        {
            //Exited llega en otro hilo: el mensaje se añade en el de la ventana
            Application.Current.Dispatcher.Invoke(() => MessageStack(string.Format(Properties.Resources.Updated, Properties.Resources.WebView2Runtime)));
            this.installing_WebView = 3;
        }
        #endregion

        /// <summary>
        /// Reads the Servers rows of Server.xml in the application-data folder. The first row with
        /// LastActive=True wins, else the first row. A file with no tables gives an empty string.
        /// Any exception, including a missing file or a missing Servers table, gives the fixed
        /// default host.
        /// </summary>
        private string LoadLastServer()
        {
            //Cargar el fichero 
            string addressLastServer = string.Empty;

            try
            {
                DataSet ds = new DataSet();
                ds.ReadXml(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welvitia"), "Server.xml"));

                if (ds.Tables.Count > 0 && ds.Tables["Servers"].Rows.Count > 0)
                {
                    //Filtro por si existe LastActive
                    DataView dt = new DataView(ds.Tables["Servers"]);
                    dt.RowFilter = "LastActive=True";

                    if (dt.Count > 0)
                    {
                        addressLastServer = dt[0]["URI"].ToString();
                    }

                    if (string.IsNullOrEmpty(addressLastServer))
                    {
                        addressLastServer = ds.Tables["Servers"].Rows[0]["URI"].ToString();
                    }
                }
            }
            catch
            {
                addressLastServer = "cloud.updateserver.example";
            }
            return addressLastServer;
        }

        /// <summary>
        /// Takes a second taskCount count, released at the end of UpdateTerminal_Completed, so
        /// Start keeps waiting through unpacking and copying and not just the download. The zip
        /// goes in the Update folder under a timestamped name, with hh on the 12-hour clock.
        /// </summary>
        private void UpdateTerminal(string addressLastServer, string fileUpdate)
        {
            //Sumo un valor a taskCount
            taskCount++;

            //Ficheros Welvitia
            pathSource = Path.Combine(Shared.shared.MyDirectoryStart, "Update");
            Shared.shared.ComprobarRuta(pathSource);

            //Creamos el fileTarget a utilizar
            fileTarget = "update_" + DateTime.Now.ToString("yyyyMMddhhmmss");

            //Descargamos el zip de la versión correspondiente, ojo que solo funcionará en una versión superior dentro del mismo release!!!
            MessageStack(string.Format(Properties.Resources.Updating, Properties.Resources.WelvitiaFiles));
            // The URL is the server base from URI, then updateclient\, then the file name the
            // service returned.
            DownloadFile(new Uri(Shared.shared.URI(addressLastServer) + "updateclient\\" + fileUpdate), pathSource, fileTarget + ".zip", Properties.Resources.WelvitiaFiles);
        }

        /// <summary>
        /// Unzips into a folder beside the zip, waits for the running application to close, copies
        /// the unpacked tree over the start folder, then removes the whole Update folder.
        /// newupdate.exe is deleted only when it exists and its version equals that of update.exe.
        /// </summary>
        private async void UpdateTerminal_Completed()
        {
            //Descomprimimos el archivo en la misma dirección que la descarga
            Shared.shared.DescomprimirZIP(Path.Combine(pathSource, fileTarget) + ".zip", Path.Combine(pathSource, fileTarget));

            //Antes de machacar el proceso, verificamos que esté cerrado
            int isWelvitiaRunning = Shared.shared.IsWelvitiaRunning();
            if (isWelvitiaRunning > 0)
            {
                this.MessageStack(string.Format(Properties.Resources.WaitClosedWelvitia, isWelvitiaRunning.ToString()));
                await Shared.shared.WaitClosedWelvitiaAsync();
            }

            //Lo machacamos
            MessageStack(string.Format(Properties.Resources.CopyFiles, Properties.Resources.WelvitiaFiles));
            Shared.shared.CopiarEstructura(Path.Combine(pathSource, fileTarget), Shared.shared.MyDirectoryStart);
            MessageStack(string.Format(Properties.Resources.Updated, Properties.Resources.WelvitiaFiles));

            //Borramos la estructura de directorios
            Shared.shared.BorrarEstructura(pathSource, null);

            //Borrar el fichero de Update que se haya podido actualizar, si existe el fichero nuevo y las dos versiones sean iguales
            if(File.Exists(Path.Combine(Shared.shared.MyDirectoryStart, "newupdate.exe")) == true && Shared.shared.FileVersion(Path.Combine(Shared.shared.MyDirectoryStart, "newupdate.exe")) == Shared.shared.FileVersion(Path.Combine(Shared.shared.MyDirectoryStart, "update.exe")))
            {
                Shared.shared.Log("Borrando newupdate.exe");
                File.Delete(Path.Combine(Shared.shared.MyDirectoryStart, "newupdate.exe"));
            }

            //Restamos el evento de taskCount
            taskCount--;
        }

        /// <summary>
        /// Start awaits it, so its taskCount step only matters while it runs. For each direct
        /// subfolder of the application-data folder it calls BorrarEstructura with ".config". If
        /// that folder is missing, GetDirectories throws, and Start catches the error and exits.
        /// </summary>
        private async Task ClearAllCheckPlugIn()
        {
            taskCount++;

            //Antes de machacar el proceso, verificamos que esté cerrado
            int isWelvitiaRunning = Shared.shared.IsWelvitiaRunning();
            if (isWelvitiaRunning > 0)
            {
                this.MessageStack(String.Format(Properties.Resources.WaitClosedWelvitia, isWelvitiaRunning.ToString()));
                await Shared.shared.WaitClosedWelvitiaAsync();
            }

            MessageStack(Properties.Resources.ClearPlugIn);
            Shared.shared.Log("Limpiando PlugIn");

            //Recorrer la ruta ApplicationData/Welvitia y borrar cada carpeta
            DirectoryInfo folder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welvitia"));
            foreach (var folderKey in folder.GetDirectories())
            {
                string newFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welvitia\\" + folderKey.Name);
                Shared.shared.Log("Borrando: " + newFolder);
                Shared.shared.BorrarEstructura(newFolder, ".config");
            }
            taskCount--;
        }
    }
}
