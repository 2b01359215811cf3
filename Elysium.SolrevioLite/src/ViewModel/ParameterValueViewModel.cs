/*
 * Represents one selectable value of an advanced option, deriving its selection state and font
 * weight from the option's current value string. For "multi_select" options, values are integer
 * bit flags combined into the option's value, and "0" and "-1" are selected only on their own.
 * Other input types behave like a single choice. Changes to the option's Value or UseDefaultValue
 * re-raise IsSelected and FontWeight so every value row refreshes.
 */
namespace Elysium.SolrevioLite.ViewModel
{
    using System.Windows;

    using Solrevio.Model.AdcSetting;

    using Elysium.ApplicationBase;

    public class ParameterValueViewModel : ViewModelBase
    {
        private readonly ParamValue _paramValue;
        private readonly bool _hideSolrevioOption;
        private readonly AdvancedOptionViewModel _optionViewModel;

        public ParameterValueViewModel(ParamValue paramValue, AdvancedOptionViewModel optionViewModel, bool hideSolrevioOption)
        {
            this._paramValue = paramValue;
            this._hideSolrevioOption = hideSolrevioOption;
            this._optionViewModel = optionViewModel;
            optionViewModel.PropertyChanged += (s, e) => {
                if (e.PropertyName == "UseDefaultValue" || e.PropertyName == "Value")
                {
                    this.OnPropertyChanged("IsSelected");
                    this.OnPropertyChanged("FontWeight");
                }
            };
        }

        public string Value
        {
            get { return this._paramValue.Value; }
        }

        public bool IsSelected
        {
            get
            {
                if (this._optionViewModel.InputType == "multi_select")
                {
                    if (this._optionViewModel.Value == null)
                    {
                        return false;
                    }
                    // "0" and "-1" are selected only by exact match, so an option value of "0"
                    // selects the "0" row and no flag rows.
                    if (this._optionViewModel.Value == "0" || this._optionViewModel.Value == "-1")
                    {
                        return this._optionViewModel.Value == this.Value;
                    }
                    if (this.Value == "-1")
                    {
                        return this._optionViewModel.Value == "-1";
                    }
                    // Worked example: option "5" selects flags "1" and "4" (5 & 4 = 4) but not "2"
                    // (5 & 2 = 0). Both strings must parse as integers, or int.Parse throws.
                    var optionMask = int.Parse(this._optionViewModel.Value);
                    var flag = int.Parse(this.Value);

                    return (optionMask & flag) != 0;
                }
                else
                {
                    return this._paramValue.Value == this._optionViewModel.Value;
                }
            }
            set
            {
                if (this._optionViewModel.InputType == "multi_select")
                {
                    // Choosing "0" or "-1" replaces the whole value, and clearing it reverts the
                    // option to its default instead of leaving it empty.
                    if (this.Value == "0" || this.Value == "-1")
                    {
                        if (value)
                        {
                            this._optionViewModel.Value = this.Value;
                        }
                        else
                        {
                            this._optionViewModel.UseDefaultValue = true;
                        }
                        this.OnPropertyChanged("IsSelected");
                        this.OnPropertyChanged("FontWeight");
                        return;
                    }
                    // An empty value or "-1" starts from no flags, so selecting flag "4" while the
                    // option holds "-1" yields "4".
                    var targetValue = string.IsNullOrEmpty(this._optionViewModel.Value) ? 0 : int.Parse(this._optionViewModel.Value);
                    if (this._optionViewModel.Value == "-1")
                    {
                        targetValue = 0;
                    }
                    var selfValue = int.Parse(this.Value);
                    var currentBeTrue = (targetValue & selfValue) != 0;
                    // XOR flips only this flag, and only when the state differs: option "5"
                    // becomes 7 when "2" is selected and 1 when "4" is deselected. Requesting the
                    // state it already has changes nothing.
                    if (currentBeTrue != value)
                    {
                        targetValue = targetValue ^ selfValue;
                        this._optionViewModel.Value = targetValue.ToString();
                        this.OnPropertyChanged("IsSelected");
                        this.OnPropertyChanged("FontWeight");
                        return;
                    }
                }
                else
                {
                    // A single-choice value can only be selected; setting false is ignored,
                    // because another value must be selected to replace it.
                    if (value && (this._paramValue.Value != this._optionViewModel.Value))
                    {
                        this._optionViewModel.Value = this._paramValue.Value;
                        this.OnPropertyChanged("IsSelected");
                        this.OnPropertyChanged("FontWeight");
                    }
                }
            }
        }

        public FontWeight FontWeight
        {
            get
            {
                // Bold marks an explicitly chosen, selected value; default values and hidden
                // options stay normal.
                if (this._hideSolrevioOption || this._optionViewModel.UseDefaultValue || !this.IsSelected)
                {
                    return FontWeights.Normal;
                }
                else
                {
                    return FontWeights.Bold;
                }
            }
        }

        public string ParameterID
        {
            get { return this._optionViewModel.ParameterID; }
        }

        public override string DisplayName
        {
            get
            {
                // For example, value "2" with description "Medium" shows "2: Medium", while an
                // identical value and description are shown once.
                if (this.Value == this._paramValue.Desc)
                {
                    return this.Value;
                }
                else
                {
                    return string.Format("{0}: {1}", this.Value, this._paramValue.Desc);
                }
            }
        }
    }
}
