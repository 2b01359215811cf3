/*
 * Offers the components of a controller setting for selection, with a placeholder entry that is
 * selected at start.
 */
using System.Collections.Generic;
using Solrevio.Model.AdcSetting;
using Elysium.ApplicationBase;

namespace Elysium.SolrevioLite.ViewModel
{
	public sealed class EditScenarioEditingComponentViewModel : ViewModelBase
	{
		private Component _selectedComponent;

		public List<Component> ComponentList { get; set; }

		public Component SelectedComponent
		{
			get
			{
				return _selectedComponent;
			}
			set
			{
				if ( _selectedComponent != value )
				{
					_selectedComponent = value;
					OnPropertyChanged( "SelectedComponent" );
				}
			}
		}

		public EditScenarioEditingComponentViewModel(ControllerSetting controllerSetting)
		{
			ComponentList = new List<Component>();
			// The placeholder is a bare Component with only a label. It is selected before the
			// real components are appended, so index 0 always holds it.
			ComponentList.Add(new Component() { Label = "Select component" });
			SelectedComponent = ComponentList[0];
			ComponentList.AddRange(controllerSetting.ComponentList.Components);
		}
	}
}
