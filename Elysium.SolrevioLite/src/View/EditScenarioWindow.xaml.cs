/*
 * Builds the scenario editing window's component list so that editing components alternate with
 * add components. One add component is placed first, and each AddComponent call appends an editing
 * component backed by a new view model, then another add component. After the constructor the list
 * reads add, edit, add, edit, add.
 */
using Solrevio.Model.AdcSetting;
using Solrevio.Model.SolrevioConfigSetting;
using Elysium.SolrevioLite.View.UserControl;
using Elysium.SolrevioLite.ViewModel;
using System.Windows;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// シナリオ編集Window
    /// </summary>
    public partial class EditScenarioWindow : Window
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public EditScenarioWindow()
        {
            InitializeComponent();

            EditScenarioAddComponent editScenarioAddComponent = new EditScenarioAddComponent();
            this.ComponentListView.Items.Add(editScenarioAddComponent);

            ConfigSetting configSetting = NgxConnector.ConfigSetting;
            // The controller setting is deserialized once from the configured language and
            // definition directory, and the same object is handed to both editing view models
            // below.
            ControllerSetting setting = ControllerSetting.Deserialize(configSetting.ApplicationLang, configSetting.DefinitionDirectory);
            this.AddComponent(setting);
            this.AddComponent(setting);
        }

        /// <summary>
        /// ビュー追加
        /// </summary>
        /// <param name="controllerSetting"></param>
        private void AddComponent(ControllerSetting controllerSetting)
        {
            EditScenarioEditingComponent component = new EditScenarioEditingComponent() 
            {
                DataContext = new EditScenarioEditingComponentViewModel(controllerSetting),
            };
            // The editing component goes in before its trailing add component, which keeps the
            // alternating order.
            this.ComponentListView.Items.Add(component);

            EditScenarioAddComponent editScenarioAddComponent = new EditScenarioAddComponent();
            this.ComponentListView.Items.Add(editScenarioAddComponent);
        }
    }
}
