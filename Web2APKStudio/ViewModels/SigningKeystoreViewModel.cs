/*
 * Lets the user pick an existing keystore file or generate a new one for release signing, then
 * moves on to BuildExport. Both paths write into the current project and set SigningMode to
 * CustomRelease, so the build uses the chosen keystore. Project is read from the project service
 * on each access, and the CurrentProjectChanged handler raises a change notification for it so
 * bindings switch to a newly opened project.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels
{
    public class SigningKeystoreViewModel : ViewModelBase
    {
        private readonly IProjectService _projectService;
        private readonly IEnvironmentDiagnosticService _diagnosticService;
        private readonly IKeystoreService _keystoreService;
        private readonly INavigationService _navigationService;
        private readonly ILoggerService _logger;

        public ProjectConfiguration Project => _projectService.CurrentProject;

        public System.Windows.Input.ICommand BrowseKeystoreCommand { get; }
        public System.Windows.Input.ICommand GenerateNewKeystoreCommand { get; }
        public System.Windows.Input.ICommand NextStepCommand { get; }

        public SigningKeystoreViewModel(
            IProjectService projectService,
            IEnvironmentDiagnosticService diagnosticService,
            IKeystoreService keystoreService,
            INavigationService navigationService,
            ILoggerService logger)
        {
            _projectService = projectService;
            _diagnosticService = diagnosticService;
            _keystoreService = keystoreService;
            _navigationService = navigationService;
            _logger = logger;

            Title = "Signing & Keystore";

            _projectService.CurrentProjectChanged += (s, p) =>
            {
                OnPropertyChanged(nameof(Project));
            };

            BrowseKeystoreCommand = new RelayCommand(ExecuteBrowseKeystore);
            GenerateNewKeystoreCommand = new RelayCommand(async () => await ExecuteGenerateKeystoreAsync());
            NextStepCommand = new RelayCommand(() => _navigationService.NavigateTo("BuildExport"));
        }

        private void ExecuteBrowseKeystore()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Keystore Files (*.jks;*.keystore;*.p12)|*.jks;*.keystore;*.p12|All Files (*.*)|*.*",
                Title = "Select Android Keystore File"
            };

            // A cancelled dialog leaves the project unchanged.
            if (dialog.ShowDialog() == true)
            {
                Project.CustomKeystorePath = dialog.FileName;
                Project.SigningMode = SigningMode.CustomRelease;
                _logger.LogInfo($"Selected custom keystore: {dialog.FileName}");
            }
        }

        /// <summary>
        /// Suggests a file name from the package name, so com.example.app gives
        /// com.example.app.jks. A blank password defaults to "android" and a blank alias to
        /// "releasekey". The same password is used for both the keystore and the key, and the
        /// certificate's common name is the app title. The credentials are copied back into the
        /// project only when generation reports success; on failure the project keeps its previous
        /// signing settings.
        /// </summary>
        private async Task ExecuteGenerateKeystoreAsync()
        {
            var saveDialog = new SaveFileDialog
            {
                Filter = "Java Keystore (*.jks)|*.jks|All Files (*.*)|*.*",
                FileName = Project.PackageName + ".jks",
                Title = "Save New Keystore File"
            };

            if (saveDialog.ShowDialog() == true)
            {
                string password = string.IsNullOrWhiteSpace(Project.KeystorePassword) ? "android" : Project.KeystorePassword;
                string alias = string.IsNullOrWhiteSpace(Project.KeyAlias) ? "releasekey" : Project.KeyAlias;

                var options = new KeystoreGenerationOptions
                {
                    OutputPath = saveDialog.FileName,
                    Alias = alias,
                    KeystorePassword = password,
                    KeyPassword = password,
                    CommonName = Project.AppTitle,
                    Organization = "Example Org",
                    ValidityYears = 25
                };

                bool success = await _keystoreService.GenerateKeystoreAsync(options);
                if (success)
                {
                    Project.CustomKeystorePath = saveDialog.FileName;
                    Project.KeystorePassword = password;
                    Project.KeyAlias = alias;
                    Project.KeyPassword = password;
                    Project.SigningMode = SigningMode.CustomRelease;
                }
            }
        }
    }
}
