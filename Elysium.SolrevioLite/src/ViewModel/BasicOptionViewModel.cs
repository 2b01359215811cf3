/*
 * Models one on/off basic option with a writer side (index 0, the W maps) and a reader side (index
 * 1, the R maps), and keeps it in step with the advanced option view models that its CAD parameter
 * maps point to. After construction, CadParamMapW/R must be filled and PostInitialize called.
 * Value, UpdateValueWithOption and SetAdvancedValueFromBasicValue push a value down to the
 * advanced options. SetBasicValueFromAdvancedValue derives the value back up from advanced values,
 * fixed values, the parent category's direct option and dependent options.
 */
namespace Elysium.SolrevioLite.ViewModel
{
    using System;
    using System.Collections.Generic;
    using Solrevio.Model.Basic;
    using Elysium.ApplicationBase;

    public sealed class BasicOptionViewModel : WorkspaceViewModel
    {
        /// <summary>
        /// Combined tri-state value shown in the UI; null means the two sides could not be resolved
        /// to a single true or false.
        /// </summary>
        bool? _value;
        private BasicOption[] _basicOptions { get; set; }

        /// <summary>
        /// Per-side map from a basic value string, "0" or "1", to the advanced option keys and
        /// values that represent it; this one serves side 0. The constructor leaves it empty, so it
        /// must be filled before PostInitialize reads it.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, string>> CadParamMapW;
        public readonly Dictionary<string, Dictionary<string, string>> CadParamMapR;
        private bool[] _cadSupports { get; set; }
        private string[] _cadParamKeys { get; set; }
        private bool[] _isFixedValues { get; set; }
        /// <summary>
        /// Per-side derived values, rebuilt by SetBasicValueFromAdvancedValue; other instances also
        /// write into this array through Values.
        /// </summary>
        private bool?[] _values { get; set; }
        private string[] _fixedValues { get; set; }
        private bool _canConvert { get; set; }    // 独自定義したコンボボックスの色反映在条件
        private bool _canControl { get; set; }    // UIのコンボボックスでバインディングで加えた制御可能条件
        private bool[] _parentControls { get; set; } // true なら親の符号を継承する
        private BasicCategoryViewModel _parentCategoryVm { get; set; } // 子なので変更があったら親に伝える
        private BasicCategoryViewModel _directCategoryVm { get; set; } // 子カテゴリがあるとき，子カテゴリ
        public Dictionary<string, AdvancedOptionViewModel>[] AdvancedVMMaps { get; set; }
        public List<BasicOptionViewModel> ForceBindBasicOptionList { get; set; }
        public BasicOptionViewModel[] DependentBasicOptionVms { get; set; }
        public BasicOptionViewModel[] DependentBasicOptionVmsRev { get; set; }
        public BasicOptionViewModel(BasicOption basicOptionW, BasicOption basicOptionR, BasicCategoryViewModel parentCategoryVm, BasicCategoryViewModel directCategoryVm, Dictionary<string, AdvancedOptionViewModel> mapAdvVMW, Dictionary<string, AdvancedOptionViewModel> mapAdvVMR)
        {
            this._basicOptions = new BasicOption[2] { basicOptionW, basicOptionR };
            this.AdvancedVMMaps = new Dictionary<string, AdvancedOptionViewModel>[2] { mapAdvVMW, mapAdvVMR };
            this.ForceBindBasicOptionList = new List<BasicOptionViewModel>();
            this._cadSupports = new bool[2];
            this._cadParamKeys = new string[2];
            this._isFixedValues = new bool[2];
            this._values = new bool?[2];
            this._parentControls = new bool[2];
            this._fixedValues = new string[2];
            this.DependentBasicOptionVms = new BasicOptionViewModel[2];
            this.DependentBasicOptionVmsRev = new BasicOptionViewModel[2];
            this.CadParamMapW = new Dictionary<string, Dictionary<string, string>>();
            this.CadParamMapR = new Dictionary<string, Dictionary<string, string>>();

            this._parentCategoryVm = parentCategoryVm;
            this._directCategoryVm = directCategoryVm;

            // A side whose option has no CadSupport keeps the defaults: not supported, not fixed,
            // not parent-controlled and value null. An unsupported side also makes _canConvert
            // false.
            for (long i = 0; i < 2; i++)
            {
                if (!(this._basicOptions[i].CadSupport is null))
                {
                    this._cadSupports[i] = this._basicOptions[i].CadSupport == "1";
                    this._cadParamKeys[i] = this._basicOptions[i].CadParamKey;
                    // An empty FixedValue is not treated as fixed, yet it still sets _values[i] to
                    // false, because only a null FixedValue skips the assignment below.
                    this._isFixedValues[i] = !string.IsNullOrEmpty(this._basicOptions[i].FixedValue);
                    this._parentControls[i] = this._basicOptions[i].ParentControl == "1";
                    this._fixedValues[i] = this._basicOptions[i].FixedValue;
                    if (!(this._basicOptions[i].FixedValue is null))
                    {
                        this._values[i] = this._basicOptions[i].FixedValue == "1";
                    }
                }
            }

            // Conversion needs both sides supported and neither side fixed to "0". For example, W
            // supported with no fixed value and R fixed to "1" gives true, while R fixed to "0"
            // gives false.
            this._canConvert = this._cadSupports[0] && this._cadSupports[1];
            this._canConvert &= this._fixedValues[0] != "0" && this._fixedValues[1] != "0";
            this._canControl = true;
            this._value = null;
        }
        public void PostInitialize()
        {
            for (long iRW = 0; iRW < 2; iRW++)
            {
                // Only the keys of the first map entry are registered, because the loop stops
                // after one entry. Each matching advanced option then holds this instance in its
                // BasicOptionViewModels list.
                var cadMap = iRW == 0 ? this.CadParamMapW : this.CadParamMapR;
                foreach (var cadkey in cadMap.Keys)
                {
                    foreach (var key in cadMap[cadkey].Keys)
                    {
                        if (this.AdvancedVMMaps[iRW].ContainsKey(key))
                        {
                            this.AdvancedVMMaps[iRW][key].BasicOptionViewModels.Add(this);
                        }
                    }
                    break;
                }
            }

            // この項目でユーザが操作できないので，必ず何かの値に固定される
            // 変換できない かつ 固定値が1になるパターンは未定義
            if (!this._canConvert || this.FixedValues[0] == "1" && this.FixedValues[1] == "1")
            {
                this._canControl = false;
            }
        }

        /// <summary>
        /// Key and Label come from the writer-side option only.
        /// </summary>
        public string Key { get { return this._basicOptions[0].Key; } }

        public string Label { get { return this._basicOptions[0].Label; } }

        public bool? Value
        {
            get { return this._value; }	// nullable な boolean を表示
            set
            {
                // Setting null while a value exists toggles it, so true becomes false and false
                // becomes true. Null stays null when there is no current value.
                var val = (!value.HasValue && this._value.HasValue) ? !this._value : value;
                this.UpdateValueWithOption(val);
                // The resolved value, not the raw one, is pushed through each force-bound option's
                // own Value setter. That setter applies the same toggle rule and forwards to its
                // own bound list.
                foreach (var basicOption in this.ForceBindBasicOptionList)
                {
                    basicOption.Value = val;
                }
            }
        }

        /// <summary>
        /// setControllableOnly skips non-controllable options entirely. setAdvancedOption false
        /// keeps the value out of the advanced options, which SetBasicValueFromAdvancedValue relies
        /// on when it writes back a derived value. Even when the option cannot convert and its own
        /// value stays unchanged, both categories are still notified with the requested value.
        /// </summary>
        public void UpdateValueWithOption(bool? value, bool setControllableOnly = true, bool setAdvancedOption = true)
        {
            if (setControllableOnly && !this._canControl) return;

            if (this._canConvert)
            {
                this._value = value;
                if (setAdvancedOption)
                {
                    // この関数を呼び出したときは，必ず親の値が設定されているときに限るので，親の値をセットする関数を呼び出す
                    this.SetAdvancedValueFromBasicValue(); // Advancedへ先に値を反映
                    this.UpdateParentControlValue();        // ここで，親から現在の値が逆転するケースを検出
                }
                this.OnPropertyChanged("Value");
            }

            if (!(this._parentCategoryVm is null))
            {
                this._parentCategoryVm.SetValueFromBasicOptions();
            }

            if (!(this._directCategoryVm is null))
            {
                this._directCategoryVm.UpdateValueWithOptions(value, false);
            }
        }
        /// <summary>
        /// Pushes a child option's value into the parent category's direct option for its
        /// parent-controlled sides. It then re-derives the parent and every sibling so their basic
        /// values match the shared advanced values.
        /// </summary>
        public void UpdateParentControlValue()
        {
            if (this._parentCategoryVm is null) return;
            if (this._parentCategoryVm.DirectOptionVM is null) return; // 親が設定を保持していない
            if (!this._value.HasValue) return; // この場合は下位に任せる

            for (long i = 0; i < 2; i++)
            {
                if (this._parentControls[i])
                {
                    // j is the opposite side, and a false value reaches side i only when side j is
                    // fixed. For example, value false with _parentControls[0] true and R fixed
                    // writes false to the parent's writer side.
                    var j = (i + 1) % 2;
                    if (this._value == true || this._isFixedValues[j])
                    {
                        this._parentCategoryVm.DirectOptionVM
                            .SetAdvancedValueOneSide(i == 0, (bool)this._value, false);
                    }
                }
            }
            // With both sides parent-controlled, a false value always reaches the parent's writer
            // side, even when the loop above wrote nothing.
            if (this._parentControls[0] && this._parentControls[1])
            {
                if (this._value == false)
                {
                    this._parentCategoryVm.DirectOptionVM.SetAdvancedValueOneSide(true, false, false);
                }
            }
            this._parentCategoryVm.DirectOptionVM.SetBasicValueFromAdvancedValue();
            foreach (var basicVM in this._parentCategoryVm.ChildOptionVMs)
            {
                var prevValue = basicVM.Value;
                basicVM.SetBasicValueFromAdvancedValue();

                // A sibling that flipped away from a known value is restored on its first side not
                // under parent control, then derived again. For example, a sibling that was true,
                // became false and has ParentControls {false, true} gets its writer side set back
                // to true. If both sides are parent-controlled, nothing is restored.
                if (prevValue != basicVM.Value && prevValue.HasValue)
                {
                    if (!basicVM.ParentControls[0]) basicVM.SetAdvancedValueOneSide(true, (bool)prevValue, false);
                    else if (!basicVM.ParentControls[1]) basicVM.SetAdvancedValueOneSide(false, (bool)prevValue, false);
                    basicVM.SetBasicValueFromAdvancedValue();
                }
            }
        }

        /// <summary>
        /// Writes the advanced values mapped to value on one side only. If the map has no entry for
        /// that "1" or "0", nothing happens, and keys missing from AdvancedVMMaps are skipped.
        /// </summary>
        public void SetAdvancedValueOneSide(bool isWriter, bool value, bool updateBasic = true)
        {
            var val = value ? "1" : "0";
            var iRW = isWriter ? 0 : 1;
            var cadMap = iRW == 0 ? this.CadParamMapW : this.CadParamMapR;
            if (cadMap.ContainsKey(val))
            {
                foreach (var key in cadMap[val].Keys)
                {
                    var v = cadMap[val][key];
                    if (this.AdvancedVMMaps[iRW].ContainsKey(key))
                    {
                        this.AdvancedVMMaps[iRW][key].UpdateValueWithOption(v, updateBasic);
                    }
                }
            }
        }
        /// <summary>
        /// Pushes the current value to the advanced options of both sides; a null value writes
        /// nothing and leaves them as they are.
        /// </summary>
        public void SetAdvancedValueFromBasicValue()
        {
            if (this._value.HasValue)
            {
                var val = this._value.Value ? "1" : "0";
                for (long iRW = 0; iRW < 2; iRW++)
                {
                    var cadMap = iRW == 0 ? this.CadParamMapW : this.CadParamMapR;
                    if (cadMap.ContainsKey(val))
                    {
                        foreach (var key in cadMap[val].Keys)
                        {
                            var v = cadMap[val][key];
                            if (this.AdvancedVMMaps[iRW].ContainsKey(key))
                            {
                                this.AdvancedVMMaps[iRW][key].UpdateValueWithOption(v, false, true, false);
                            }
                        }
                    }
                }
            }
        }

        // 基本値と親の基本値から上位の値を計算する
        public void SetBasicValueFromAdvancedValue()
        {
            // Patterns are tried in this order, so for each undecided side "0" is checked before
            // "1".
            var vals = new string[2] { "0", "1" };

            this._values[0] = null;
            this._values[1] = null;
            // A fixed value takes priority over parent control. A parent-controlled side stays
            // null when there is no parent direct option, and is then derived from the maps below.
            for (long i = 0; i < 2; i++)
            {
                if (this._isFixedValues[i])
                {
                    this._values[i] = this._fixedValues[i] == "1";
                }
                else if (this._parentControls[i])
                {
                    if (!(this._parentCategoryVm is null) && !(this._parentCategoryVm.DirectOptionVM is null))
                        this._values[i] = this._parentCategoryVm.DirectOptionVM.Values[i];
                }
            }

            for (long i = 0; i < vals.Length; i++)
            {
                for (long iRW = 0; iRW < 2; iRW++)
                {
                    if (this._values[iRW].HasValue) continue; // すでに値が取得できている場合は，計算しない

                    var cadMap = iRW == 0 ? this.CadParamMapW : this.CadParamMapR;
                    // Without a pattern for this value, the side copies the reverse dependent
                    // option's value for the same side, treating null there as true. With no
                    // reverse dependent, the side stays undecided.
                    if (!cadMap.ContainsKey(vals[i])) // 判定に該当条件がない場合は別のパターンで計算
                    {
                        var basicOptionVMRev = this.DependentBasicOptionVmsRev[iRW];
                        if (!(basicOptionVMRev is null))
                        {
                            if (!basicOptionVMRev.Values[iRW].HasValue) this._values[iRW] = true;
                            else this._values[iRW] = basicOptionVMRev.Values[iRW];
                        }
                    }
                    else
                    {
                        // A pattern matches only when every mapped advanced option that exists
                        // holds the expected string. For example, a W map {"0": {A:"0"}, "1":
                        // {A:"1"}} with A holding "1" fails the "0" pass, matches on the "1" pass
                        // and sets _values[0] to true.
                        var validate = true;
                        foreach (var key in cadMap[vals[i]].Keys)
                        {
                            var val = cadMap[vals[i]][key];
                            if (this.AdvancedVMMaps[iRW].ContainsKey(key))
                            {
                                var adv = this.AdvancedVMMaps[iRW][key];
                                if (adv.Value != val)
                                {
                                    // An advanced value of "-1" ends the check by taking the
                                    // parent direct option's value for this side. If that value is
                                    // not null, it also ends the search for this side.
                                    if (adv.Value == "-1" && !(this._parentCategoryVm is null) && !(this._parentCategoryVm.DirectOptionVM is null))
                                    {
                                        this._values[iRW] = this._parentCategoryVm.DirectOptionVM.Values[iRW];
                                        validate = false;
                                        break;
                                    }
                                    else
                                    {
                                        validate = false;
                                        break;
                                    }
                                }
                            }

                        }
                        // An empty pattern never decides a side.
                        if (validate && 0 < cadMap[vals[i]].Keys.Count) this._values[iRW] = i == 1;
                    }
                }
            }

            // Worked cases: {true,true} gives true, {true,false} gives false, {false,null} gives
            // false, and {true,null} or {null,null} give null.
            bool? value = null;
            if (this._values[0].HasValue && this._values[1].HasValue)
            {
                value = this._values[0].Value && this._values[1].Value; // 親の値が入ってくるが bool? & bool?は bool? が返ってくるので，&&をしないと行けない
            }
            else if (this._values[0] == false || this._values[1] == false)
            {
                // 片方がfalseであれば，pdmにも値を反映させて良い
                value = false;
            }

            // Written without the controllability check and without pushing into advanced options,
            // so deriving does not feed back into the values it was derived from.
            this.UpdateValueWithOption(value, false, false);

            // Each dependent receives this option's value on the same side, with null written as
            // true. The dependent is then set to the AND of its two sides, or null if either is
            // unknown, but only if it is controllable itself.
            for (long i = 0; i < 2; i++)
            {
                var basicOptionVM = this.DependentBasicOptionVms[i];
                if (!(basicOptionVM is null))
                {
                    // 子が null なら制御可能
                    if (!this.Values[i].HasValue) basicOptionVM.Values[i] = true;
                    // 子が null でない，つまりフォーム指定にない or フォーム指定とPDMが異なる場合，子の親制御は親の値を使用
                    else basicOptionVM.Values[i] = this.Values[i];
                    if (!basicOptionVM.Values[0].HasValue || !basicOptionVM.Values[1].HasValue)
                        basicOptionVM.UpdateValueWithOption(null, true, false);
                    else
                        basicOptionVM.UpdateValueWithOption(
                            basicOptionVM.Values[0].Value && basicOptionVM.Values[1].Value,
                            true,
                            false); // basicVMの場合自身の制御可能かどうかが優先される
                }
            }
        }

        public bool CanConvert { get { return this._canConvert; } }

        public bool CanControl { get { return this._canControl; } }

        public bool[] CadSupports { get { return this._cadSupports; } }

        public bool[] IsFixedValues { get { return this._isFixedValues; } }

        public string[] FixedValues { get { return this._fixedValues; } }

        /// <summary>
        /// Returns the live array, not a copy, so writes through it (as done to dependents above)
        /// change this instance's per-side state.
        /// </summary>
        public bool?[] Values { get { return this._values; } }

        public bool[] ParentControls { get { return this._parentControls; } }

        public string[] CadParamKeys { get { return this._cadParamKeys; } }

        public BasicCategoryViewModel DirectCategoryViewModel { get { return this._directCategoryVm; } }

        public BasicCategoryViewModel ParentCategoryViewModel { get { return this._parentCategoryVm; } }
    }
}
