/*
 * Wraps one settings parameter for editing and reads and writes its value directly on the Param
 * object. It keeps the matching list entry selected, tracks whether the default is in use and
 * converts numbers for display with a length-unit coefficient. Value changes made through Value,
 * SelectedValue, DisplayedValue or CustomizedParameter reach UpdateValueWithOption, which writes
 * Param.Value, reselects, notifies and adjusts UseDefaultValue. UpdateValueWithOption then pushes
 * the new value on to the linked basic options. A customized parameter value, when present,
 * replaces Param.Default as the default.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Solrevio.Model.AdcSetting;
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.Model.DataStore;

using Param = Solrevio.Model.AdcSetting.Param;

namespace Elysium.SolrevioLite.ViewModel
{
	public sealed class AdvancedOptionViewModel : ViewModelBase
	{
		private readonly Param _param;
		private readonly String _componentName;
		/// <summary>
		/// When true, this hides the use-default check box and also drops the parameter key from
		/// DisplayName.
		/// </summary>
		private readonly Boolean _hideSolrevioOption;
		private readonly List<ParameterValueViewModel> _parameterValueList;
		/// <summary>
		/// Converts from stored to displayed units, chosen by the sign of the value; set only when
		/// the parameter has a Quantity.
		/// </summary>
		private readonly Double _coefficientIfPositive;
		private readonly Double _coefficientIfNegative;
		private readonly Boolean _useCoefficient;
		private ApplicationConfiguration.Parameter _customizedParameter;
		private Boolean _useDefaultValue;

		private readonly Boolean _displayUseDefaultValue;
		private String _unitString;
		/// <summary>
		/// Basic options tied to this parameter. The list is filled from outside, and each entry is
		/// refreshed whenever the value changes.
		/// </summary>
		public ObservableCollection<BasicOptionViewModel> BasicOptionViewModels;
		private Boolean _displayAdvancedOption;
		private ParameterValueViewModel _selectedValue;

		public AdvancedOptionViewModel( Param param, String componentName, Boolean hideSolrevioOption, Preference preference ) : base()
		{
			BasicOptionViewModels = new ObservableCollection<BasicOptionViewModel>();
			_param = param;
			_hideSolrevioOption = hideSolrevioOption;
			_displayUseDefaultValue = !_hideSolrevioOption;
			_componentName = componentName;
			this._selectedValue = null;
			if ( null != _param.ParamValueList )
			{
				// Without a value list (free input) _parameterValueList stays null, and
				// SetSelectedValue then has nothing to select.
				_parameterValueList = _param.ParamValueList.ParamValues.ToList().ConvertAll( paramValue => new ParameterValueViewModel( paramValue, this, _hideSolrevioOption ) );
			}
			// The value starts at the default, so turning UseDefaultValue on next finds them equal
			// and only flips the flag. No basic options are linked yet, so nothing is pushed on.
			this.Value = _param.Default;
			this.UseDefaultValue = true;
			// Only parameters with a Quantity get unit conversion; others display their raw
			// string.
			_useCoefficient = !String.IsNullOrEmpty( _param.Quantity );
			if( _useCoefficient )
			{
				_coefficientIfPositive = preference.CalcLengthUnitCoefficient( _param.Quantity, false );
				_coefficientIfNegative = preference.CalcLengthUnitCoefficient( _param.Quantity, true );
				_unitString = preference.GetUnitString( _param.Quantity );
			}
			// Needed when Param.Value already equalled the default, because the Value setter then
			// skipped UpdateValueWithOption and nothing has selected an entry.
			this.SetSelectedValue();
		}

		public String ComponentName
		{
			get
			{
				return this._componentName;
			}
		}

		internal ApplicationConfiguration.Parameter CustomizedParameter
		{
			get
			{
				return this._customizedParameter;
			}
			set
			{
				this._customizedParameter = value;
				// The setter needs a non-null parameter. Default now returns the customized value,
				// so the Value setter either applies it or, when equal, switches UseDefaultValue
				// back on.
				if ( null != this._customizedParameter.Value )
				{
					this.Value = this._customizedParameter.Value;
				}
			}
		}

		/// <summary>
		/// Selects the first list entry whose string Value equals the current value. When none
		/// matches, the previous selection is kept, not cleared.
		/// </summary>
		private void SetSelectedValue()
		{
			if ( null == this._parameterValueList )
			{
				return;
			}
			foreach ( var paramValue in this._parameterValueList )
			{
				if ( paramValue.Value == this.Value )
				{
					this._selectedValue = paramValue;
					return;
				}
			}
		}

		public String InputType { get { return this._param.InputType; } }
		public String Type { get { return this._param.Type; } }
		/// <summary>
		/// Only the exact string "1" counts as shown.
		/// </summary>
		public Boolean ShowByDefault { get { return this._param.ShowByDefault == "1"; } }
		public Boolean AlwaysErase
		{
			get;
			set;
		}
		public Boolean UseDefaultValue
		{
			get
			{
				return this._useDefaultValue;
			}
			set
			{
				if ( this._useDefaultValue != value )
				{
					this._useDefaultValue = value;
					// Turning this on resets Value to Default, which goes through
					// UpdateValueWithOption and refreshes the basic options. Turning it off leaves
					// the value alone.
					if ( this._useDefaultValue && this.Value != this.Default )
					{
						this.Value = this.Default;
					}
					this.OnPropertyChanged( "UseDefaultValue" );
				}
			}
		}

		public Boolean DisplayUseDefaultValue
		{
			get
			{
				return this._displayUseDefaultValue;
			}
		}

		public String UnitString
		{
			get
			{
				// A unit of mm gives "[mm]". With no unit the result is empty, which leaves a
				// double space in DisplayName.
				return !String.IsNullOrEmpty(_unitString) ? "[" + _unitString + "]" : "";
			}
		}

		public override String DisplayName
		{
			get
			{
				// The parameter key is shown only when Solrevio options are not hidden.
				return !_hideSolrevioOption ? String.Format( "{0} {1} ({2})", this._param.DisplayName, UnitString, this.ParameterID ) : String.Format( "{0} {1}", _param.DisplayName, UnitString);
			}
		}

		public Boolean IsBasicRelated
		{
			get
			{
				return 0 < this.BasicOptionViewModels.Count;
			}
		}

		public Boolean DisplayAdvancedOption
		{
			get
			{
				return this._displayAdvancedOption;
			}
			set
			{
				if ( this._displayAdvancedOption != value )
				{
					this._displayAdvancedOption = value;
					this.OnPropertyChanged( "DisplayAdvancedOption" );
				}
			}
		}

		public String ParameterID
		{
			get
			{
				return this._param.Key;
			}
			set
			{
				if ( this._param.Key != value )
				{
					// Writes the key on the wrapped Param object itself, so every holder of that
					// Param sees it.
					this._param.Key = value;
					this.OnPropertyChanged( "ParameterID" );
				}
			}
		}

		public String Category
		{
			get
			{
				return this._param.Category;
			}
		}

		/// <summary>
		/// Forward multiplies and reverse divides by the coefficient for the value's sign.
		/// Non-numeric text and unit-less parameters pass through unchanged. With a coefficient of
		/// 2, stored "5" displays as "2.5" and typed "3" is stored as "6". Parsing and formatting
		/// use the current culture.
		/// </summary>
		private String ApplyCoefficient( String givenValue, Boolean reverse )
		{
			Double value;
			if( !_useCoefficient || !Double.TryParse( givenValue, out value ) )
			{
				return givenValue;
			}
			// A zero value uses the positive coefficient.
			var coefficient = value < 0 ? _coefficientIfNegative : _coefficientIfPositive;
			return ( reverse ? value / coefficient : value * coefficient ).ToString();
		}

		public String Default
		{
			get
			{
				// A customized value wins over the parameter's own default.
				if( null != this._customizedParameter && null != this._customizedParameter.Value )
				{
					return this._customizedParameter.Value;
				}
				return this._param.Default;
			}
		}
		public Boolean BoolValue { get { return this._param.Value == "1"; } }
		public String Value
		{
			get
			{
				return this._param.Value;
			}
			set
			{
				if ( this._param.Value != value )
				{
					this.UpdateValueWithOption( value );
				}
				else
				{
					// Even an unchanged value matters: if it equals a customized default,
					// UseDefaultValue is switched back on.
					if ( null != this._customizedParameter && null != this._customizedParameter.Value && Default == this._param.Value )
					{
						UseDefaultValue = true;
					}
				}
			}
		}

		public String DisplayedValue
		{
			get
			{
				return ApplyCoefficient( Value, true );
			}
			set
			{
				// The check compares display strings. Typing "2.50" against a displayed "2.5" is
				// stored as "5" again, matches the stored value and is reported so the view
				// reformats it.
				if( DisplayedValue != value )
				{
					Value = ApplyCoefficient( value, false );
					OnPropertyChanged( "DisplayedValue" );
				}
			}
		}

		public ParameterValueViewModel SelectedValue
		{
			get
			{
				return this._selectedValue;
			}
			set
			{
				if ( this._selectedValue != value )
				{
					this._selectedValue = value;
					// A cleared selection (null) leaves the value as it is.
					if ( null != this._selectedValue )
					{
						// The write goes through the Value setter, which reselects an entry via
						// SetSelectedValue.
						this.Value = this._selectedValue.Value;
					}
					OnPropertyChanged( "SelectedValue" );
				}
			}
		}

		/// <summary>
		/// Writes the value without an equality check and raises notifications for Value,
		/// DisplayedValue and SelectedValue. With updateBasic set, each linked basic option
		/// re-reads the value. parentControlTrigger skips the options under a basic option's
		/// DirectCategoryViewModel.
		/// </summary>
		public void UpdateValueWithOption( String value, Boolean updateBasic = true, Boolean setDefaultIfAvailable = false, Boolean parentControlTrigger = false )
		{
			this._param.Value = value;
			this.SetSelectedValue();
			this.OnPropertyChanged( "Value" );
			this.OnPropertyChanged( "DisplayedValue" );
			this.OnPropertyChanged( "SelectedValue" );
			// This clear runs before the set branches below, which both require equality, so at
			// most one direction applies per call.
			if ( this.Default != this._param.Value && this.UseDefaultValue )
			{
				this.UseDefaultValue = false;
			}
			if ( setDefaultIfAvailable && Default == this._param.Value )
			{
				UseDefaultValue = true;
			}
			if ( null != this._customizedParameter && null != this._customizedParameter.Value && Default == this._param.Value )
			{
				UseDefaultValue = true;
			}

			if( updateBasic )
			{
				foreach( BasicOptionViewModel basicViewModel in this.BasicOptionViewModels )
				{
					basicViewModel.SetBasicValueFromAdvancedValue();
					if ( null != basicViewModel.DirectCategoryViewModel && !parentControlTrigger )
					{
						foreach( BasicOptionViewModel directControlledOptionViewModel in basicViewModel.DirectCategoryViewModel.ChildOptionVMs )
						{
							directControlledOptionViewModel.SetBasicValueFromAdvancedValue();
						}
					}
				}
			}
		}

		public String Level
		{
			get
			{
				return this._param.Level;
			}
		}

		public ObservableCollection<String> Values
		{
			get
			{
				return this._param.ValueList;
			}
			set
			{
				// Replaces the list on the shared Param object and notifies the view.
				this._param.ValueList = value;
				this.OnPropertyChanged( "Values" );
			}
		}

		public List<ParameterValueViewModel> ParamValueList
		{
			get
			{
				return this._parameterValueList;
			}
		}

	}
}
