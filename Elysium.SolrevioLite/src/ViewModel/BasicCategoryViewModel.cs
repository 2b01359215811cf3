/*
 * Holds a three-state checked value for a category and keeps it in step with a tree of child
 * categories and options. Setting Value pushes the new state down to the direct option, to every
 * child option and, through each child category's own Value setter, down the rest of the tree.
 * SetValueFromBasicOptions works the other way: it recomputes this category from its options and
 * changes only this node, so refreshing a parent from its options does not push values back down.
 */
using System.Collections.ObjectModel;

namespace Elysium.SolrevioLite.ViewModel
{
    public sealed class BasicCategoryViewModel : Elysium.ApplicationBase.WorkspaceViewModel
    {
        public string Name { get; set; }
        //このValue はTrue, False, nullの3状態をとる。
        private bool? _value;

        public BasicCategoryViewModel()
        {
            ChildCategoryVMs = new ObservableCollection<BasicCategoryViewModel>();
            ChildOptionVMs = new ObservableCollection<BasicOptionViewModel>();
            _value = null;
        }

        /// <summary>
        /// nullableの３状態を厳密に処理したいのでここで検知する。
        /// </summary>
        public bool? Value
        {
            get { return _value; }
            // Comparing before updating keeps null distinct from false, so a change between them
            // still propagates, while an equal value stops the cascade through child categories.
            set
            {
                if (_value != value)
                {
                    UpdateValueWithOptions(value);
                }
            }
        }


        /// <summary>
        /// Always stores the value and raises the notification, even when it is unchanged; passing
        /// updateBasicOptions as false changes only this node, which is how
        /// SetValueFromBasicOptions avoids pushing state back down.
        /// </summary>
        public void UpdateValueWithOptions(bool? value, bool updateBasicOptions = true)
        {
            _value = value;
            OnPropertyChanged("Value");
            if (updateBasicOptions)
            {
                if (DirectOptionVM != null)
                {
                    DirectOptionVM.Value = value;
                }
                foreach (var childOptionVM in ChildOptionVMs)
                {
                    childOptionVM.UpdateValueWithOption(value, true, true);
                }
                foreach (var childCategoryVM in ChildCategoryVMs)
                {
                    childCategoryVM.Value = value;
                }
            }
        }

        /// <summary>
        /// Never yields null. A direct option with a non-null value leaves the category as it is.
        /// Otherwise options with CanConvert false are ignored, and the first convertible option
        /// that is null or false makes the category false. If every convertible option is true, or
        /// there are none, it becomes true. Example: a convertible true option plus a
        /// non-convertible null option gives true.
        /// </summary>
        public void SetValueFromBasicOptions()
        {
            if (DirectOptionVM != null)
            {
                if (DirectOptionVM.Value != null) return;
            }
            foreach (var childOptionVM in ChildOptionVMs)
            {
                if (childOptionVM.CanConvert)
                {
                    if (childOptionVM.Value != null)
                    {
                        if (childOptionVM.Value == true) continue;
                    }
                    UpdateValueWithOptions(false, false);
                    return;
                }
            }
            UpdateValueWithOptions(true, false);
            return;
        }

        public ObservableCollection<BasicCategoryViewModel> ChildCategoryVMs { get; set; }
        public ObservableCollection<BasicOptionViewModel> ChildOptionVMs { get; set; }
        public BasicOptionViewModel DirectOptionVM { get; set; }
    }

}
