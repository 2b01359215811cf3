/*
 * Picks the data template for an advanced-option row from its InputType and, for single selects,
 * its Type. The template is looked up by key in the resources reachable from the container
 * element. A non-FrameworkElement container, an item that is not an AdvancedOptionViewModel, or an
 * unrecognised InputType gets null, meaning no template.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Solrevio.Model.AdcSetting;
using Elysium.SolrevioLite.ViewModel;

namespace Elysium.SolrevioLite.View.UserControl.Selector
{
	public class AdvancedOptionValueDataTemplateSelector : DataTemplateSelector
	{
		public override DataTemplate SelectTemplate( Object item, DependencyObject container )
		{
			FrameworkElement element = container as FrameworkElement;
			AdvancedOptionViewModel param = item as AdvancedOptionViewModel;
			if ( ( element == null ) || ( param == null ) )
			{
				return null;
			}
			string resourceKey = "";

			// A single select whose Type is "string" gets a combo box, and every other Type gets
			// radio buttons.
			if ( param.InputType == "single_select" )
			{
				if ( param.Type == "string" )
				{
					resourceKey = "SingleSelectComboBoxDataTemplate";
				}
				else
				{
					resourceKey = "SingleSelectRadioButtonDataTemplate";
				}
			}
			else if ( param.InputType == "multi_select" )
			{
				resourceKey = "MultiSelectCheckBoxDataTemplate";
			}
			else if ( param.InputType == "free_input" )
			{
				resourceKey = "FreeInputDataTemplate";
			}
			// An empty key means no input type matched, so FindResource is skipped and null is
			// returned.
			return resourceKey != "" ? element.FindResource( resourceKey ) as DataTemplate : null;
		}
	}
}
