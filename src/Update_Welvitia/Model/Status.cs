/*
 * Holds bindable status data: a description, a progress bar value and a collection of download
 * controls; each setter stores the value, then calls RaisePropertyChanged with the property's
 * name.
 */
using System.Collections.ObjectModel;
using Update_Welvitia.Services;
using Update_Welvitia.ViewModel;

namespace Update_Welvitia.Model
{
    public class Status: BindableBase
    {
        private string info;
        public string Description {
            get { return info; }
            set { info = value;  RaisePropertyChanged("Description"); }
        }

        private int progressBarValue;
        public int ProgressBarValue {
            get { return progressBarValue; }
            set { progressBarValue = value; RaisePropertyChanged("ProgressBarValue"); }
        }

        /// <summary>
        /// Replacing the collection notifies; adding or removing items bypasses this setter.
        /// </summary>
        private ObservableCollection<DownloadUserControl> descargas;
        public ObservableCollection<DownloadUserControl> Descargas
        {
            get { return descargas; }
            set { descargas = value; RaisePropertyChanged("Descargas"); }
        }

    }
}
