/*
 * Main window code-behind: it sets the view model as DataContext and, once the window has loaded,
 * runs the view model's Start on a thread-pool task.
 */
using System.Windows;
using System.Threading.Tasks;
using Update_Welvitia.Model;
using System.ServiceModel;


namespace Update_Welvitia
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    
    public partial class MainWindow : Window
    {
        ViewModel.ViewModelMainWindow vm = new ViewModel.ViewModelMainWindow();

        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = vm;
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Start runs off the UI thread, so the window stays responsive while it works. Start
            // catches its own errors and ends the process through CloseProgram.
            Task.Factory.StartNew(() => vm.Start());
        }

    }
}
