/*
 * Holds the dialog data for a program that was not uninstalled. Its name and the number of
 * selected programs are fixed at construction, and State holds the user's choice.
 */
using Alvario.Infrastructure;

namespace Alvario.Modules.Uninstall.BlockWindow
{
    public class BlockWindowsViewModel : ViewModelBase
    {
        private BlockWindowsState state;

        public BlockWindowsViewModel(string applicationName, int selectedApplicationsCount)
        {
            this.ApplicationName = applicationName;
            this.SelectedApplicationsCount = selectedApplicationsCount;
        }

        public string ApplicationName { get; }

        public int SelectedApplicationsCount { get; }

        public BlockWindowsState State
        {
            get
            {
                return this.state;
            }

            set
            {
                // Notifies on every set, even when the value does not change.
                this.state = value;
                this.RaisePropertyChanged(nameof(this.State));
            }
        }
    }
}
