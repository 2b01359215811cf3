/*
 * Keeps the translation history for a list view. It holds an observable collection of
 * TranslationViewModel items wrapped by a ListCollectionView sorted newest first. Three Add
 * methods build item models through TranslationViewModel factory methods and insert them via
 * AddOrUpdateTranslationViewModel. That method replaces any entry with the same WorkingDirectory
 * and wires each item's RequestDelete to remove it from the list. Delete-all asks for
 * confirmation, then calls Delete on every item inside one Tracking scope. OK and Cancel both only
 * close.
 */
using Solrevio.Model;
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.Model;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.Properties;
using Elysium.SolrevioLite.ViewModel.OutputResult;
using log4net;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace Elysium.SolrevioLite.ViewModel
{
    public sealed class TranslationListViewModel : WorkspaceViewModel
    {
        #region Objects

        private readonly UserInteraction _userInteraction;
        /// <summary>
        /// The sorted view over TranslationList. Bind to this rather than the raw collection to get
        /// the ordering.
        /// </summary>
        private readonly ICollectionView _view;
        /// <summary>
        /// Used both to open Tracking scopes here and as an argument to the item factory methods.
        /// </summary>
        private readonly Tracking.Factory _factory;
        private readonly Preference _preference;

        #endregion

        #region Var

        private TranslationViewModel _selectedTranslation;
        private CommandViewModel _selectTranslationCommandViewModel;
        private CommandViewModel _okCommandViewModel;
        private CommandViewModel _cancelCommandViewModel;
        private CommandViewModel _deleteAllTranslationHistoryCommandViewModel;
        #endregion

        #region Public Methods

        public TranslationListViewModel(UserInteraction userInteraction, Tracking.Factory factory, Preference preference)
        {
            // Store parameters for later use in commands.
            _userInteraction = userInteraction;
            _factory = factory;
            _preference = preference;

            DisplayName = "Translation list";

            TranslationList = new ObservableCollection<TranslationViewModel>();
            // The view wraps this exact collection instance. Assigning a new collection to
            // TranslationList later would leave the view showing the old one.
            _view = new ListCollectionView(TranslationList);
            // Sorts by each item's StartedAtFileTime property, descending. Larger file times are
            // later, so the most recently started item appears first.
            _view.SortDescriptions.Add(new SortDescription("StartedAtFileTime", ListSortDirection.Descending));
        }
        #endregion

        #region Properties

        public ICollectionView TranslationListView
        {
            get { return _view; }
        }
        public ObservableCollection<TranslationViewModel> TranslationList { get; set; }

        public TranslationViewModel SelectedTranslation
        {
            get { return _selectedTranslation; }
            set
            {
                // Reference comparison; notifies only when a different item is selected.
                if (_selectedTranslation != value)
                {
                    _selectedTranslation = value;
                    OnPropertyChanged("SelectedTranslation");
                }
            }
        }
        #endregion

        #region Commands

        public CommandViewModel SelectTranslationCommandViewModel
        {
            get
            {
                if (_selectTranslationCommandViewModel == null)
                {
                    // The command parameter must be a TranslationViewModel or null. Any other type
                    // throws InvalidCastException.
                    _selectTranslationCommandViewModel = new CommandViewModel("select", new RelayCommand(
                        param => { SelectedTranslation = (TranslationViewModel)param; }
                    ));
                }
                return _selectTranslationCommandViewModel;
            }
        }

        public CommandViewModel OkCommandViewModel
        {
            get
            {
                if (_okCommandViewModel == null)
                {
                    _okCommandViewModel = new CommandViewModel(ApplicationBase.Properties.Resources.Ok, new RelayCommand(
                        param => 
                        {
                            OnRequestClose();
                        }
                ));
                }
                return _okCommandViewModel;
            }
        }
        
        public CommandViewModel CancelCommandViewModel
        {
            get
            {
                if (_cancelCommandViewModel == null)
                {
                    _cancelCommandViewModel = new CommandViewModel(ApplicationBase.Properties.Resources.Cancel, new RelayCommand(
                        param => 
                        {
                            OnRequestClose();
                        }
                ));
                }
                return _cancelCommandViewModel;
            }
        }

        public CommandViewModel DeleteAllTranslationHistoryCommandViewModel
        {
            get
            {
                if (_deleteAllTranslationHistoryCommandViewModel == null)
                {
                    _deleteAllTranslationHistoryCommandViewModel = new CommandViewModel(Resources.LabelDeleteAllTranslationHistory, new RelayCommand(
                        param =>
                        {
                            // Deletes only if Confirm returns true. The product name is passed as
                            // its second argument.
                            if (_userInteraction.Confirm(Resources.MessageDeleteAllTranslationHistory, _preference.ProductName))
                            {
                                // Passing true deletes every item regardless of IsFinished.
                                DeleteTranslationList(true);
                            }
                        }
                ));
                }
                return _deleteAllTranslationHistoryCommandViewModel;
            }
        }
        #endregion

        #region Private Methods

        private void DeleteTranslationList(bool force)
        {
            // All deletions share one Tracking scope named "DeleteTranslationList", disposed after
            // the loop.
            using (Tracking tracking = _factory.Create("DeleteTranslationList"))
            {
                // Walks from the end so that if an item leaves TranslationList during the loop, as
                // the RequestDelete handler does, the indexes still to be visited stay valid.
                for (int i = TranslationList.Count - 1; i >= 0; i--)
                {
                    TranslationViewModel translation = TranslationList[i];
                    // When force is false, only finished items are deleted.
                    if (force || translation.IsFinished)
                    {
                        translation.Delete(tracking);
                    }
                }
            }
        }

        public TranslationViewModel AddFromCadToCadTranslation(CadToCadTranslation cadToCadTranslation, Preference preference, CadViewModel outputCadViewModel, UserInteraction userInteraction, ILog logger)
        {
            TranslationViewModel translationViewModel = TranslationViewModel.CreateForCadToCadTranslation(cadToCadTranslation, preference, outputCadViewModel, userInteraction, _factory, logger);
            // Assigned before the item is added to the list.
            translationViewModel.CadToCadTranslation = cadToCadTranslation;
            AddOrUpdateTranslationViewModel(translationViewModel);
            return translationViewModel;
        }

        public TranslationViewModel AddScriptExecution(ScriptExecution scriptExecution, Preference preference, UserInteraction userInteraction, ILog logger)
        {
            TranslationViewModel translationViewModel = TranslationViewModel.CreateScriptExecution(scriptExecution, preference, userInteraction, _factory, logger);
            AddOrUpdateTranslationViewModel(translationViewModel);
            // Set again once the item is in the list; the factory has already set it.
            translationViewModel.ScriptExecution = scriptExecution;
            return translationViewModel;
        }

        /// <summary>
        /// No logger is passed, unlike the other two Add methods.
        /// </summary>
        public TranslationViewModel AddAtsScenarioExecution(AtsScenarioExecution atsScenarioExecution, Preference preference, UserInteraction userInteraction)
        {
            TranslationViewModel translationViewModel = TranslationViewModel.CreateAtsScenarioExecution(atsScenarioExecution, preference, userInteraction, _factory);
            AddOrUpdateTranslationViewModel(translationViewModel);
            return translationViewModel;
        }

        private void AddOrUpdateTranslationViewModel(TranslationViewModel translationViewModel)
        {
            // A list copy is taken to use FindIndex. Matching is by WorkingDirectory string
            // equality, and only the first match is removed. For example, if "C:\w\a" is already
            // listed and a new item has the same directory, the old entry is dropped and the new
            // one appended.
            int existingIndex = TranslationList.ToList().FindIndex(viewModel => viewModel.WorkingDirectory == translationViewModel.WorkingDirectory);
            if (existingIndex >= 0)
            {
                TranslationList.RemoveAt(existingIndex);
            }

            // The handler captures the new model and removes it by reference. Calling Remove on an
            // item no longer in the list has no effect.
            translationViewModel.RequestDelete += (sender, e) =>
            {
                TranslationList.Remove(translationViewModel);
            };
            // Appended at the end; the display order comes from the view's sort, not from
            // insertion position.
            TranslationList.Add(translationViewModel);
        }
        #endregion
    }
}
