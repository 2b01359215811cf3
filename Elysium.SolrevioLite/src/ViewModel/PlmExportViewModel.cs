/*
 * Builds and queues an ATS scenario run that checks an item out of the PDM. The constructor sets a
 * default item id and revision and two CAD scenarios, whose ids environment variables can
 * override, and selects the first. The Checkout command creates the working and output
 * directories, writes the item identifier file, enqueues a RunAtsScenario job and runs the
 * preference view's cancel command. OK runs that export and then closes with IsSucceeded true;
 * Cancel closes with it false.
 */
namespace Elysium.SolrevioLite.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Elysium.SolrevioLite.Model;
    using Elysium.ApplicationBase;
    using Properties;
    using Solrevio.Model;
    using System.Linq;

    public sealed class PlmExportViewModel : WorkspaceViewModel
    {
        private readonly PreferenceViewModel _preferenceViewModel;
        private readonly JobScheduler _jobScheduler;

        public PlmExportViewModel(PreferenceViewModel preferenceViewModel)
        {
            this._preferenceViewModel = preferenceViewModel;
            this._jobScheduler = new JobScheduler(Preference.JobSchedulerExePath);
            this.TcItemId = "000106";
            this.TcItemRevision = "A";
            var creoExportScenarioId = 59;
            // When set, the environment variable replaces the default scenario id. A set but
            // non-numeric value makes int.Parse throw, and the view model cannot be created.
            var scenarioIdText = Environment.GetEnvironmentVariable("ELY_TC_CREO_EXPORT_SCENARIO_ID");
            if (scenarioIdText != null)
            {
                creoExportScenarioId = int.Parse(scenarioIdText);
            }
            var catiaV5ExportScenarioId = 60;
            scenarioIdText = Environment.GetEnvironmentVariable("ELY_TC_CATIAV5_EXPORT_SCENARIO_ID");
            if (scenarioIdText != null)
            {
                catiaV5ExportScenarioId = int.Parse(scenarioIdText);
            }
            // OpenTypeSelectionViewModel matches its CAD id against the top-level CadId.
            // OpenWithCadOption supplies the CadId and ElVersion copied into the queued execution.
            this.AtsScenarioList = new List<AtsScenario>()
            {
                new AtsScenario()
                {
                    ScenarioId = creoExportScenarioId,
                    CadId = "104",
                    JobLotTemplateId = 7,
                    DisplayName = "Creo Parametric",
                    OpenWithCadOption = new OpenWithCadOption()
                    {
                        CadId = "104",
                        ElVersion = "creo20",
                    },
                },
                new AtsScenario()
                {
                    ScenarioId = catiaV5ExportScenarioId,
                    CadId = "117",
                    JobLotTemplateId = 7,
                    DisplayName = "CATIA V5",
                    OpenWithCadOption = new OpenWithCadOption()
                    {
                        CadId = "117",
                        ElVersion = "B24",
                    },
                },
            };
            // FirstOrDefault selects the first scenario, so the export command has a scenario even
            // if the user never chooses one.
            this.SelectedAtsScenario = this.AtsScenarioList.FirstOrDefault();
        }

        public bool IsSucceeded { get; private set; }

        #region OkCommandViewModel

        private CommandViewModel _okCommandViewModel;

        public CommandViewModel OkCommandViewModel
        {
            get
            {
                if (this._okCommandViewModel == null)
                {
                    this._okCommandViewModel = new CommandViewModel("Checkout", new RelayCommand((param) =>
                    {
                        // IsSucceeded is set only after the export command returns, which includes
                        // queueing the job; if the export throws, IsSucceeded stays false.
                        this.PlmExportCommandViewModel.Command.Execute(null);
                        this.IsSucceeded = true;
                        this.OnRequestClose();
                    }));
                }

                return this._okCommandViewModel;
            }
        }

        #endregion OkCommandViewModel

        #region CancelCommandViewModel

        private CommandViewModel _cancelCommandViewModel;

        public CommandViewModel CancelCommandViewModel
        {
            get
            {
                if (this._cancelCommandViewModel == null)
                {
                    this._cancelCommandViewModel = new CommandViewModel(Elysium.ApplicationBase.Properties.Resources.Cancel, new RelayCommand((param) =>
                    {
                        this.IsSucceeded = false;
                        this.OnRequestClose();
                    }));
                }

                return this._cancelCommandViewModel;
            }
        }

        #endregion CancelCommandViewModel

        public string TcItemId { get; set; }

        public string TcItemRevision { get; set; }

        public List<AtsScenario> AtsScenarioList { get; set; }

        #region SelectedAtsScenario

        private AtsScenario _selectedAtsScenario;

        public AtsScenario SelectedAtsScenario
        {
            get { return this._selectedAtsScenario; }
            set
            {
                // Raises change notification only when a different instance is assigned.
                if (this._selectedAtsScenario != value)
                {
                    this._selectedAtsScenario = value;
                    this.OnPropertyChanged("SelectedAtsScenario");
                }
            }
        }

        #endregion SelectedAtsScenario

        #region PlmExportCommandViewModel

        private CommandViewModel _plmExportCommandViewModel;

        public CommandViewModel PlmExportCommandViewModel
        {
            get
            {
                if (this._plmExportCommandViewModel == null)
                {
                    this._plmExportCommandViewModel = new CommandViewModel("Checkout", new RelayCommand((param) =>
                    {
                        // The output folder takes the final name of the newly generated working
                        // directory under the "checkout" application-data folder. For example, a
                        // working directory named X gives an output path of <checkout root>\X, so
                        // each run gets its own folder.
                        var checkoutRootDirectoryPath = this._preferenceViewModel.Preference.GetPathInProductApplicationData("checkout");
                        var workingDirectoryPath = this._preferenceViewModel.Preference.GenerateNewWorkingDirectoryPath();
                        var outputDirectoryPath = Path.Combine(checkoutRootDirectoryPath, Path.GetFileName(workingDirectoryPath));
                        Directory.CreateDirectory(outputDirectoryPath);
                        // SelectedAtsScenario must be non-null here. Its ids and CAD option, plus
                        // the ATS connection settings from the preferences, are copied into the
                        // execution.
                        var atsScenarioExecution = new AtsScenarioExecution()
                        {
                            ScenarioDisplayName = this.SelectedAtsScenario.DisplayName,
                            WorkingDirectory = workingDirectoryPath,
                            OutputDirectoryPath = outputDirectoryPath,
                            StartedAt = DateTime.Now,
                            ScenarioId = this.SelectedAtsScenario.ScenarioId,
                            JobLotIdTemplateId = this.SelectedAtsScenario.JobLotTemplateId,
                            AtsUrl = this._preferenceViewModel.AtsUrl,
                            AtsLoginName = this._preferenceViewModel.AtsLoginName,
                            AtsPassword = this._preferenceViewModel.AtsPassword,
                            AtsUploadFileServerId = this._preferenceViewModel.AtsUploadFileServerId,
                            AtsUploadFileServerPath = this._preferenceViewModel.AtsUploadFileServerPath,
                            CadId = this.SelectedAtsScenario.OpenWithCadOption.CadId,
                            ElVersion = this.SelectedAtsScenario.OpenWithCadOption.ElVersion,
                        };
                        // The working directory must exist before the identifier file is written
                        // into it.
                        Directory.CreateDirectory(workingDirectoryPath);
                        var inputFilePath = Path.Combine(atsScenarioExecution.WorkingDirectory, "pdm_identifier.txt");
                        // Doubled braces produce literal braces, so with the defaults the file
                        // holds {"ItemId":"000106","ItemRevision":"A"}; the values are inserted as
                        // they stand.
                        File.WriteAllText(inputFilePath, $"{{\"ItemId\":\"{this.TcItemId}\",\"ItemRevision\":\"{this.TcItemRevision}\"}}");
                        atsScenarioExecution.InputFilePath = inputFilePath;
                        // The scheduler receives the working directory, the RunAtsScenario command
                        // type and the serialized execution.
                        this._jobScheduler.EnqueueJob(atsScenarioExecution.WorkingDirectory, JobSchedulerOption.CommandType.RunAtsScenario, atsScenarioExecution.Serialize());
                        this._preferenceViewModel.CancelCommandViewModel.Command.Execute(null); // Close view
                    }));
                }

                return this._plmExportCommandViewModel;
            }
        }

        #endregion PlmExportCommandViewModel

        /// <summary>
        /// One selectable export target; ScenarioId and JobLotTemplateId are copied into the queued
        /// execution.
        /// </summary>
        public class AtsScenario
        {
            public int ScenarioId { get; set; }

            public int JobLotTemplateId { get; set; }

            public string DisplayName { get; set; }

            public OpenWithCadOption OpenWithCadOption { get; set; }

            public string CadId { get; set; }
        }
    }
}
