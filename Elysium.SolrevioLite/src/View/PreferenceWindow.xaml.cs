using System.Linq;
using System.Windows;
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.ViewModel;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// The settings window (PreferenceViewModel, set as DataContext by the caller).
    /// </summary>
    public partial class PreferenceWindow : Window
    {
        public PreferenceWindow()
        {
            InitializeComponent();
            // The version rows of the CAD tab open their dialogs over this window, so their view
            // models are built here, once the caller has set the DataContext.
            DataContextChanged += (s, e) =>
            {
                var viewModel = e.NewValue as PreferenceViewModel;
                if (viewModel == null)
                {
                    return;
                }
                var userInteraction = new UserInteraction();
                // CadPreferenceViewModelList is built from CadConfigurationListList in the same order.
                var cadConfigurationListList = viewModel.Preference.CadConfigurationListList;
                for (int i = 0; i < cadConfigurationListList.Count; i++)
                {
                    viewModel.CadPreferenceViewModelList[i].CadVersionPreferenceViewModelList = cadConfigurationListList[i].ConfigurationList
                        .Select(configuration => new CadVersionPreferenceViewModel(configuration, viewModel, userInteraction, this))
                        .ToList();
                }
            };
        }
    }
}
