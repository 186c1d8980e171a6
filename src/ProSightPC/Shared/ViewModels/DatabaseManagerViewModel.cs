/*
 * View model listing candidate databases and PUF repositories from a database index, with commands
 * to create a database, open the data folder and refresh. The constructor creates the commands
 * synchronously and then starts the first load, keeping that task in Initialization. Populate
 * replaces both collections with new instances, so each load raises PropertyChanged for both
 * properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using libPUF;

namespace ProSightPC.Shared.ViewModels
{
    public class DatabaseManagerViewModel : ViewModelBase
    {
        private readonly IProSightDbIndex _dbIndex;
        /// <summary>
        /// Callback that returns true when a database was created; only then are the lists
        /// reloaded.
        /// </summary>
        private readonly Func<Boolean> _createDatabase;

        public DatabaseManagerViewModel(IProSightDbIndex dbIndex, Func<Boolean> createDatabase)
        {
            this._dbIndex = dbIndex;
            this._createDatabase = createDatabase;

            // Commands exist before the asynchronous load starts, so bindings find them even while
            // loading is still running.
            this.InitializeSync();
            this.Initialization = new NotifyTaskCompletion(this.InitializeAsync());
        }

        private void InitializeSync()
        {
            this.InitializeCommands();
        }

        private async Task InitializeAsync()
        {
            await this.Populate();
        }

        public NotifyTaskCompletion Initialization { get; private set; }

        private async Task Populate()
        {
            // Both index queries and both property assignments run on a thread-pool thread, so
            // PropertyChanged is raised off the calling thread.
            await Task.Run(() =>
            {
                this.Databases = new ObservableCollection<CandidateWarehouseSummary>(
                    this._dbIndex.GetCandidateWarehouseSummaries());
                this.Repositories = new ObservableCollection<PufHomeSummary>(this._dbIndex.GetPufHomeSummaries());
            });
        }
        private void InitializeCommands()
        {
            this.CreateDatabaseCommand = new RelayCommand(this.CreateDatabaseAux);
            this.OpenFolderCommand = new RelayCommand(this.OpenFolderAux);
            this.RefreshCommand = new RelayCommand(this.RefreshAux);
        }

        public RelayCommand CreateDatabaseCommand { get; set; }

        /// <summary>
        /// async void because RelayCommand takes a plain Action; the lists are reloaded only when
        /// the callback reports success.
        /// </summary>
        private async void CreateDatabaseAux()
        {
            if (this._createDatabase.Invoke())
            {
                await this.Populate();
            }
        }

        public RelayCommand OpenFolderCommand { get; set; }

        private void OpenFolderAux()
        {
            // Starts the data directory path as a process, so the shell opens the folder.
            Process.Start(this._dbIndex.GetDataDirectory());
        }

        public RelayCommand RefreshCommand { get; set; }

        private async void RefreshAux()
        {
            await this.Populate();
        }

        public const string DatabasesPropertyName = "Databases";

        private ObservableCollection<CandidateWarehouseSummary> _databases;

        /// <summary>
        /// Sets and gets the Databases property.
        /// Changes to that property's value raise the PropertyChanged event. 
        /// </summary>
        public ObservableCollection<CandidateWarehouseSummary> Databases
        {
            get
            {
                return this._databases;
            }

            set
            {
                // Compares references, so assigning the current instance raises nothing; Populate
                // always assigns new collections, so it always raises.
                if (this._databases == value)
                {
                    return;
                }

                this._databases = value;
                RaisePropertyChanged(DatabasesPropertyName);
            }
        }
        
        /// <summary>
        /// The <see cref="Repositories" /> property's name.
        /// </summary>
        public const string RepositoriesPropertyName = "Repositories";

        private ObservableCollection<PufHomeSummary> _repositories;

        /// <summary>
        /// Sets and gets the Repositories property.
        /// Changes to that property's value raise the PropertyChanged event. 
        /// </summary>
        public ObservableCollection<PufHomeSummary> Repositories
        {
            get
            {
                return this._repositories;
            }

            set
            {
                // Same reference check as Databases: only a different collection instance is
                // stored and announced.
                if (this._repositories == value)
                {
                    return;
                }

                this._repositories = value;
                RaisePropertyChanged(RepositoriesPropertyName);
            }
        }
    }
}
