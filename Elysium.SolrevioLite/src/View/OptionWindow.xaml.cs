/*
 * Builds the basic-option area of the options window in code, from the OptionViewModel held in
 * DataContext. GenerateBasicOptions clears BasicGrid and stacks, in order, an optional colour-ball
 * legend, one GroupBox per basic category, CAD version selectors, and scrolled groups of writer,
 * healing and reader parameters. Each control gets a view model as DataContext and binds to it by
 * path (Value, CanControl, SelectedConfigurationCad, FixedValues[i], CadSupports[i]), so user
 * choices are written to the view models rather than kept here. Separately, once the content is
 * rendered, the tab control is filled from AdvancedOptionListCollection. GenerateBasicOptions
 * expects DataContext to be an OptionViewModel and rebuilds the whole area on each call.
 */
using Solrevio.Model.AdcSetting;
using static Elysium.SolrevioLite.Model.Preference;
using Elysium.SolrevioLite.Properties;
using Elysium.SolrevioLite.View.UserControl;
using Elysium.SolrevioLite.ViewModel;
using Elysium.ApplicationBase;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// OptionWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class OptionWindow : Window
    {
        #region フィールド

        /// <summary>強調文字列用の紺色</summary>
        private static readonly SolidColorBrush EmphasisStringBrush = new SolidColorBrush(Colors.DarkBlue);

        /// <summary>詳細な基本オプションの余白</summary>
        private static readonly Thickness DetailedBasicOptionMargin = new Thickness(8, 0, 0, 0);

        /// <summary>基本オプションの余白</summary>
        private static readonly Thickness BasicOptionMargin = new Thickness(5, 2, 5, 2);

        /// <summary>詳細オプションのスタックパネルの余白</summary>
        private static readonly Thickness AdvancedOptionStackPanelMargin = new Thickness(0, 0, 5, 0);

        #endregion

        #region コンストラクタ

        public OptionWindow()
        {
            InitializeComponent();
            // The view model is read when the content is rendered rather than in the constructor,
            // so a DataContext assigned after construction is still seen. If it is not an
            // OptionViewModel by then, the tabs are left untouched.
            ContentRendered += (s, e) =>
            {
                if (OptionViewModel != null)
                {
                    // When the view model collapses the basic section, the AdvancedTab item is
                    // selected instead.
                    if (OptionViewModel.ShowBasicOptionVisibility == Visibility.Collapsed)
                    {
                        this.AdvancedTab.IsSelected = true;
                    }
                    this.tabControl.ItemsSource = OptionViewModel.AdvancedOptionListCollection;
                }
            };
        }

        #endregion

        #region プロパティ

        /// <summary>OptionWindow.xaml.csが所持するViewModel</summary>
        private OptionViewModel OptionViewModel
        {
            // Null whenever DataContext is unset or of another type. Some builders below check for
            // this and return empty results; GenerateBasicOptions does not.
            get { return DataContext as OptionViewModel; }
        }

        #endregion

        #region メソッド

        /// <summary>
        /// 基本オプションを作成して、基本オプション欄に登録
        /// </summary>
        public void GenerateBasicOptions()
        {
            // Nothing is built if the named grid is not available.
            if (BasicGrid == null)
            {
                return;
            }
            // Old content is cleared first, so a repeated call replaces rather than appends. It
            // also means the early return below leaves the grid empty.
            this.BasicGrid.Children.Clear();

            // Not null-checked here: a DataContext that is not an OptionViewModel throws
            // NullReferenceException on the next line.
            var optionViewModel = OptionViewModel;
            CadListItem sourceCad = optionViewModel.SourceCad;
            CadListItem targetCad = optionViewModel.TargetCad;

            if (sourceCad == null || targetCad == null)
            {
                return;
            }

            var categoryStackPanel = new StackPanel();

            // 色付きボールの凡例
            if (optionViewModel.ShowColorBall)
            {
                // The legend is added first, so it sits above all categories.
                categoryStackPanel.Children.Add(CreateColorBallDescription());
            }

            GroupBox groupBoxCad = null;
            var basicCategoryVms = optionViewModel.BasicCategories;
            // カテゴリ生成
            foreach (BasicCategoryViewModel basicCategoryVm in basicCategoryVms)
            {
                // Null means the category produced no controls. It is then left out of the panel,
                // but it is still recorded below if it is the CAD category.
                var groupBoxCategory = CreateBasicCategoryGroupBox(basicCategoryVm);
                if (groupBoxCategory != null)
                {
                    categoryStackPanel.Children.Add(groupBoxCategory);
                }
                // The CAD category group is kept so the version selectors can be merged into it
                // instead of forming a second CAD group.
                if (basicCategoryVm.Name == Elysium.ApplicationBase.Properties.Resources.Cad)
                {
                    groupBoxCad = groupBoxCategory;
                }
            }

            // When groupBoxCad was non-null, the selectors were inserted into it and it is already
            // in the panel, so only a group created by this call is added. For example, if the CAD
            // category yields no controls, groupBoxCad is null, and a versioned CAD gets a new CAD
            // group appended after the other categories.
            var groupBoxCadVersion = CreateCadVersionCategoryGroupBox(groupBoxCad);
            if (groupBoxCadVersion != null && groupBoxCad == null)
            {
                categoryStackPanel.Children.Add(groupBoxCadVersion);
            }

            // Writer, healing and reader parameter groups come last, below the categories.
            this.AppendCustomizedOptionsToBasicOption(categoryStackPanel);

            // 基本オプション欄に登録
            this.BasicGrid.Children.Add(categoryStackPanel);
        }

        private void AppendCustomizedOptionsToBasicOption(StackPanel categoryStackPanel)
        {
            // labels and advancedOptions are parallel by index: the source CAD name pairs with
            // writer parameters, the Healing text with Dek parameters, and the target CAD name
            // with reader parameters. Both arrays must keep the same length, because the loop runs
            // over labels and indexes both.
            string[] labels = {
                OptionViewModel.SourceCad.Name, SolrevioLite.Properties.Resources.Healing, OptionViewModel.TargetCad.Name
            };
            ObservableCollection<AdvancedOptionViewModel>[] advancedOptions =
            {
                OptionViewModel.ConfigurationWriterParameters, OptionViewModel.ConfigurationDekParameters, OptionViewModel.ConfigurationReaderParameters
            };

            StackPanel optionPanel = new StackPanel();
            for (long i = 0; i < labels.Count(); ++i)
            {
                var parameters = advancedOptions[i];
                // A side with no parameters gets no group; a null collection would throw here.
                if (parameters.Any())
                {
                    var optionCategory = CreateBasicCategoryGroupBox(labels[i]);
                    var stackPanel = new StackPanel();
                    optionCategory.Content = stackPanel;
                    foreach (var parameter in parameters)
                    {
                        // Each parameter gets one AdvancedOptionParameter control whose
                        // DataContext is that parameter view model.
                        var optionParameter = new AdvancedOptionParameter()
                        {
                            DataContext = parameter
                        };
                        stackPanel.Children.Add(optionParameter);
                    }
                    if (stackPanel.Children.Count > 0)
                    {
                        optionPanel.Children.Add(optionCategory);
                    }
                }
            }
            // The scroll viewer is added only when at least one side has parameters. MaxHeight 600
            // with automatic vertical scrolling caps the height of long parameter lists.
            if (optionPanel.Children.Count > 0)
            {
                ScrollViewer scroller = new ScrollViewer()
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = optionPanel,
                    MaxHeight = 600
                };
                categoryStackPanel.Children.Add(scroller);
            }
        }

        /// <summary>
        /// Returns groupBoxCad with version selectors added, or a new CAD group if groupBoxCad was
        /// null and selectors were needed. It can return null when no CAD is versioned. If
        /// groupBoxCad already holds a StackPanel of parameter controls, the selector rows are
        /// inserted above them; any other content is replaced.
        /// </summary>
        private GroupBox CreateCadVersionCategoryGroupBox(GroupBox groupBoxCad)
        {
            // groupBoxCadが与えられている場合はそこを起点
            var groupBox = groupBoxCad;

            // 変換先CAD自体がバージョンを保持している場合はそちらを優先して、
            // そうでない場合はImportのときだけソースCAD側のバージョンも選択肢を出す。
            FileAndFileTypeViewModel fileTypeVm = null;
            var optionViewModel = OptionViewModel;
            // Import and Export each offer at most one selector. CadToCad leaves fileTypeVm null
            // here and is handled further down.
            if (optionViewModel.Mode == OptionViewModel.Modes.Export && optionViewModel.IsTargetCadVersioned)
            {
                fileTypeVm = optionViewModel.TargetFileTypeViewModel;
            }
            else if (optionViewModel.Mode == OptionViewModel.Modes.Import && optionViewModel.IsSourceCadVersioned)
            {
                fileTypeVm = optionViewModel.SourceFileTypeViewModel;
            }
            if (fileTypeVm != null)
            {
                // バージョンアップされているCADがあれば、バージョン選択可能な選択肢を表示
                var versionedCadList = fileTypeVm.SelectedConfigurationCadList;
                // A null or empty list adds nothing, and groupBox is returned as it was given,
                // possibly null.
                if (versionedCadList != null && versionedCadList.Any())
                {
                    // 必要なら最終的なGroupBoxを用意する。
                    if (groupBox == null)
                    {
                        groupBox = CreateBasicCategoryGroupBox(Elysium.ApplicationBase.Properties.Resources.Cad);
                    }
                    var stackPanel = new StackPanel()
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = BasicOptionMargin
                    };

                    // ラベル（変換元状態か出力状態か）で初期化
                    stackPanel.Children.Add(new TextBlock()
                    {
                        Text = (optionViewModel.Mode == OptionViewModel.Modes.Export ? Elysium.SolrevioLite.Properties.Resources.OutputCadVersion : Elysium.SolrevioLite.Properties.Resources.InputCadVersion) + ":",
                        Margin = BasicOptionMargin
                    });

                    // 閲覧先の候補を生成
                    var icvVersionedCad = new ListCollectionView(versionedCadList);

                    // 有効な項目だけ表示し、無効な項目は表示しないフィルタリング
                    icvVersionedCad.Filter = param =>
                    {
                        // The ListCollectionView filters what the combo shows without changing
                        // versionedCadList. This path keeps items whose IsAvailable is true, while
                        // the CadToCad selectors below filter on IsConfigured.
                        var configurationCad = param as ConfigurationCad;
                        return configurationCad != null && configurationCad.IsAvailable;
                    };

                    // ドロップダウンリスト本体を初期化
                    var listBoxVersionedCad = new ComboBox
                    {
                        DataContext = fileTypeVm,
                        ItemsSource = icvVersionedCad,
                        DisplayMemberPath = "CadWithVersionDisplayName",
                    };
                    // Bindingの実効はXamlでなくC#で。
                    BindingOperations.SetBinding(listBoxVersionedCad, Selector.SelectedItemProperty, new Binding()
                    {
                        Path = new PropertyPath("SelectedConfigurationCad")
                    });
                    // The binding above has no Source, so it resolves against the combo's
                    // DataContext. SelectedItem binds two-way by default, so picking an entry
                    // writes SelectedConfigurationCad on that file-type view model.
                    stackPanel.Children.Add(listBoxVersionedCad);
                    var parameterStackPanel = groupBox.Content as StackPanel;
                    if (parameterStackPanel == null)
                    {
                        groupBox.Content = stackPanel;
                    }
                    else
                    {
                        parameterStackPanel.Children.Insert(0, stackPanel);
                    }
                }
            }

            // Import/Exportではない、CAD間ダイレクト変換の際はここで必要数を作成
            if (optionViewModel.Mode == OptionViewModel.Modes.CadToCad)
            {
                // Each versioned side adds one row, source first, and both rows are collected in
                // one vertical panel.
                if (optionViewModel.IsSourceCadVersioned || optionViewModel.IsTargetCadVersioned)
                {
                    if (groupBox == null)
                    {
                        groupBox = CreateBasicCategoryGroupBox(Elysium.ApplicationBase.Properties.Resources.Cad);
                    }

                    var cadVersionStackPanel = new StackPanel
                    {
                        Margin = BasicOptionMargin
                    };

                    // ソースCADがある環境を想定する。
                    if (optionViewModel.IsSourceCadVersioned)
                    {
                        var stackPanelExport = new StackPanel()
                        {
                            Orientation = Orientation.Horizontal,
                            Margin = BasicOptionMargin
                        };

                        // ラベルで初期化
                        stackPanelExport.Children.Add(new TextBlock()
                        {
                            Text = Elysium.SolrevioLite.Properties.Resources.LabelSourceCadVersion + ":",
                            Margin = BasicOptionMargin
                        });

                        // 閲覧先の候補を生成
                        var icvExportTarget = new ListCollectionView(optionViewModel.SourceFileTypeViewModel.SelectedConfigurationCadList);

                        // 有効な項目だけ表示し、無効な項目は表示しないフィルタリング
                        icvExportTarget.Filter = param =>
                        {
                            var configurationCad = param as ConfigurationCad;
                            // Only configured entries are offered here.
                            return configurationCad != null && configurationCad.IsConfigured;
                        };

                        // ドロップダウンリスト本体を初期化
                        var listBoxExportTarget = new ComboBox
                        {
                            DataContext = optionViewModel.SourceFileTypeViewModel,
                            ItemsSource = icvExportTarget,
                            DisplayMemberPath = "CadWithVersionDisplayName",
                        };
                        // Bindingの実効はXamlでなくC#で。
                        BindingOperations.SetBinding(listBoxExportTarget, Selector.SelectedItemProperty, new Binding()
                        {
                            Path = new PropertyPath("SelectedConfigurationCad")
                        });
                        stackPanelExport.Children.Add(listBoxExportTarget);
                        cadVersionStackPanel.Children.Add(stackPanelExport);
                    }
                    // 出力先CADがある環境を想定する。
                    if (optionViewModel.IsTargetCadVersioned)
                    {
                        var stackPanelImport = new StackPanel()
                        {
                            Orientation = Orientation.Horizontal,
                            Margin = BasicOptionMargin
                        };

                        // ラベルで初期化
                        stackPanelImport.Children.Add(new TextBlock
                        {
                            Text = Elysium.SolrevioLite.Properties.Resources.LabelTargetCadVersion + ":",
                            Margin = BasicOptionMargin
                        });

                        // 参照先の候補を生成
                        var icvImportTarget = new ListCollectionView(optionViewModel.TargetFileTypeViewModel.SelectedConfigurationCadList);
                        // 有効な項目だけ表示し、無効な項目は表示しないフィルタリング
                        icvImportTarget.Filter = param =>
                        {
                            var configurationCad = param as ConfigurationCad;
                            return configurationCad != null && configurationCad.IsConfigured;
                        };

                        // ドロップダウンリスト本体を初期化
                        var listBoxImportTarget = new ComboBox
                        {
                            DataContext = optionViewModel.TargetFileTypeViewModel,
                            ItemsSource = icvImportTarget,
                            DisplayMemberPath = "CadWithVersionDisplayName",
                        };
                        // Bindingの実効はXamlでなくC#で。
                        BindingOperations.SetBinding(listBoxImportTarget, Selector.SelectedItemProperty, new Binding()
                        {
                            Path = new PropertyPath("SelectedConfigurationCad")
                        });
                        stackPanelImport.Children.Add(listBoxImportTarget);
                        cadVersionStackPanel.Children.Add(stackPanelImport);
                    }
                    if (groupBox != null)
                    {
                        // As on the Import/Export path, the rows go above existing parameter
                        // controls when the content is a StackPanel; otherwise they become the
                        // content.
                        var categoryStackPanel = groupBox.Content as StackPanel;
                        if (categoryStackPanel == null)
                        {
                            // groupBoxCadがnullならそのまま格納
                            groupBox.Content = cadVersionStackPanel;
                        }
                        else
                        {
                            categoryStackPanel.Children.Insert(0, cadVersionStackPanel);
                        }
                    }
                }
            }
            return groupBox;
        }

        /// <summary>
        /// Turns one basic category into a GroupBox, or returns null when there is no view model or
        /// nothing to show. The CAD category is built from matching advanced parameters; any other
        /// category is built from its child categories.
        /// </summary>
        private GroupBox CreateBasicCategoryGroupBox(BasicCategoryViewModel category)
        {
            GroupBox groupBox = null;
            if (OptionViewModel == null)
            {
                return groupBox;
            }

            StackPanel stackPanelOption = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
            };
            var categoryName = category.Name;
            // For the CAD category, each basic option is shown through the ENF2CAD advanced option
            // whose ParameterID equals CadParamKeys[1], so every option needs an element at index
            // 1. For example, keys [k0, P] and an ENF2CAD option with ParameterID P give one
            // AdvancedOptionParameter row.
            if (categoryName == Elysium.ApplicationBase.Properties.Resources.Cad)
            {
                // カテゴリ名がパラメータ種別と同一だった場合、高さはさておき、オプション個数が基本的に1行1個で済む
                stackPanelOption.Orientation = Orientation.Vertical;
                foreach (BasicOptionViewModel basicOptionVm in category.ChildOptionVMs)
                {
                    // 一応
                    foreach (var advancedOptionList in OptionViewModel.AdvancedOptionListCollection)
                    {
                        if (advancedOptionList.Steps == OptionViewModel.Steps.ENF2CAD)
                        {
                            foreach (var advancedOption in advancedOptionList.AdvancedOptions)
                            {
                                // Only the first match per option is used. The outer break stops
                                // after the first ENF2CAD list, so later lists with the same step
                                // are not searched.
                                if (basicOptionVm.CadParamKeys[1] == advancedOption.ParameterID)
                                {
                                    var optionParameter = new AdvancedOptionParameter();
                                    optionParameter.DataContext = advancedOption;
                                    stackPanelOption.Children.Add(optionParameter);
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
                // With no matching parameters the CAD category returns null, and the caller then
                // gives the version selectors a group of their own.
                if (0 < stackPanelOption.Children.Count)
                {
                    if (groupBox == null)
                    {
                        // Passing the name string calls the static string overload, not this
                        // method again.
                        groupBox = CreateBasicCategoryGroupBox(category.Name);
                    }
                    groupBox.Content = stackPanelOption;
                }
                return groupBox;
            }

            // Options placed directly in a non-CAD category get no controls. Only its child
            // categories and their own children are rendered, two levels deep.
            if (groupBox == null)
            {
                groupBox = CreateBasicCategoryGroupBox(category.Name);
            }
            groupBox.Content = stackPanelOption;

            foreach (var childCategory in category.ChildCategoryVMs)
            {
                var childrenGroup = new GroupBox()
                {
                    Margin = BasicOptionMargin,
                };
                var childrenHeader = new CheckBox()
                {
                    DataContext = childCategory,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = BasicOptionMargin,
                    Content = childCategory.Name,
                    Foreground = EmphasisStringBrush,
                    FontSize = 14,
                };
                childrenGroup.Header = childrenHeader;
                var binding = new Binding()
                {
                    Path = new PropertyPath("Value"),
                };
                // Without a Source the binding uses the check box's DataContext, which is the
                // child category. IsChecked binds two-way by default, so ticking the header writes
                // the child category's Value.
                childrenHeader.SetBinding(CheckBox.IsCheckedProperty, binding);

                // The child's own option rows come first; grandchild groups are appended after
                // them.
                var tmpStackPanel = CreateBasicOptionsStackPanel(childCategory);
                // 先にバインディングのための処理を行う
                foreach (var subChildCategory in childCategory.ChildCategoryVMs)
                {

                    var subChildrenGroup = new GroupBox()
                    {
                        Margin = BasicOptionMargin,
                    };
                    var subChildrenHeader = new CheckBox()
                    {
                        DataContext = subChildCategory,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = BasicOptionMargin,
                        Content = subChildCategory.Name,
                        Foreground = EmphasisStringBrush,
                        FontSize = 14,
                    };
                    subChildrenGroup.Header = subChildrenHeader;
                    var subBinding = new Binding()
                    {
                        Path = new PropertyPath("Value"),
                    };
                    subChildrenHeader.SetBinding(CheckBox.IsCheckedProperty, subBinding);

                    var tmpSubPanel = CreateBasicOptionsStackPanel(subChildCategory);
                    // A grandchild group is kept only if it has option rows.
                    if (0 < tmpSubPanel.Children.Count)
                    {
                        subChildrenGroup.Content = tmpSubPanel;
                        tmpStackPanel.Children.Add(subChildrenGroup);
                    }
                }

                // A child group appears only when it has option rows or grandchild groups.
                if (0 < tmpStackPanel.Children.Count)
                {
                    childrenGroup.Content = tmpStackPanel;
                    stackPanelOption.Children.Add(childrenGroup);
                }
            }
            // A category with no child group left returns null and is left out of the panel.
            if (0 < stackPanelOption.Children.Count)
            {
                return groupBox;
            }
            return null;
        }

        /// <summary>
        /// 引数のカテゴリに含まれる基本オプションのスタックパネルを作成
        /// </summary>
        /// <param name="basicCategoryVm">処理対象のカテゴリ</param>
        /// <returns>基本オプション群を含むスタックパネル（オプションが無かった場合、空のスタックパネル）</returns>
        private StackPanel CreateBasicOptionsStackPanel(BasicCategoryViewModel basicCategoryVm)
        {
            var optionsStackPanel = new StackPanel();
            foreach (BasicOptionViewModel basicOptionVm in basicCategoryVm.ChildOptionVMs)
            {
                // Any change on a basic option is forwarded to the window view model's
                // OnUpdateParameter. The handler is added each time a panel is built and is not
                // removed here, so rebuilding over the same option instances adds another handler.
                basicOptionVm.PropertyChanged += OptionViewModel.OnUpdateParameter;

                var optionStackPanel = new StackPanel()
                {
                    Orientation = Orientation.Horizontal,
                };
                // 色付きのボールで表示する場合
                if (OptionViewModel.ShowColorBall)
                {
                    var pOptionStackPanel = new StackPanel()
                    {
                        Orientation = Orientation.Vertical,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    var pOptionItemsStackPanel = new StackPanel()
                    {
                        Orientation = Orientation.Horizontal,
                    };
                    // バインドするインデックスをずらしながらバインドする
                    for (int index = 0; index < 2; index++)
                    {
                        // Each option gets two balls, for index 0 and index 1. Each ball is filled
                        // by FixedValueCadSupportColorConverter from FixedValues[index] and
                        // CadSupports[index] of the option. For example, FixedValues[0] = "0" with
                        // CadSupports[0] true paints the first ball red, and CadSupports[1] false
                        // paints the second ball gray whatever its fixed value.
                        var ellipse = new Ellipse()
                        {
                            DataContext = basicOptionVm,
                            Height = 14,
                            Width = 14,
                        };
                        // バインドの実装
                        var multiBinding = new MultiBinding
                        {
                            Converter = new FixedValueCadSupportColorConverter()
                        };
                        multiBinding.Bindings.Add(new Binding(string.Format("FixedValues[{0}]", index)));
                        multiBinding.Bindings.Add(new Binding(string.Format("CadSupports[{0}]", index)));
                        ellipse.SetBinding(Ellipse.FillProperty, multiBinding);
                        pOptionItemsStackPanel.Children.Add(ellipse);
                    }
                    pOptionStackPanel.Children.Add(pOptionItemsStackPanel);
                    optionStackPanel.Children.Add(pOptionStackPanel);
                }
                // IsThreeState lets the box show, and be clicked into, the indeterminate state,
                // which IsChecked reports as null and passes through the Value binding.
                var optionCheckBox = new CheckBox()
                {
                    DataContext = basicOptionVm,
                    Margin = DetailedBasicOptionMargin,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsThreeState = true,
                };
                var labelsPanel = new StackPanel()
                {
                    Orientation = Orientation.Horizontal,
                };
                optionCheckBox.Content = labelsPanel;
                // The row is placed in the panel only when colour balls are shown or the option
                // can convert. Otherwise its check box is still bound below but never enters the
                // visual tree, and the returned panel may end up empty.
                if (OptionViewModel.ShowColorBall || basicOptionVm.CanConvert)
                {
                    // CheckBoxの中にLabelやImageを格納する
                    var imageUri = string.Format("Images/{0}.png", basicOptionVm.Key);
                    // The icon is looked up as Images/{Key}.png in the executing assembly; if it
                    // is absent, only the text label is shown. The pack URI names the SolrevioLite
                    // assembly directly, so it resolves only when that is the assembly checked
                    // here.
                    if (ResourceHelper.ResourceExists(Assembly.GetExecutingAssembly(), imageUri))
                    {
                        var pathUri = new Uri(string.Format("pack://application:,,,/SolrevioLite;component/{0}", imageUri));

                        var optionImage = new Image()
                        {
                            Source = new BitmapImage(pathUri),
                            Width = 24,
                            Height = 24,
                            Margin = new Thickness(5, 0, 2, 0),
                        };
                        labelsPanel.Children.Add(optionImage);
                    }
                    var optionLabel = new Label()
                    {
                        Content = basicOptionVm.Label,
                    };
                    labelsPanel.Children.Add(optionLabel);
                    optionStackPanel.Children.Add(optionCheckBox);
                    optionsStackPanel.Children.Add(optionStackPanel);
                }
                var isCheckedBinding = new Binding()
                {
                    Path = new PropertyPath("Value"),
                };
                var isEnabledBinding = new Binding()
                {
                    Path = new PropertyPath("CanControl"),
                };
                // Both bindings resolve against basicOptionVm: Value drives the tick state, and
                // CanControl disables the box when the option cannot be changed.
                optionCheckBox.SetBinding(CheckBox.IsCheckedProperty, isCheckedBinding);
                optionCheckBox.SetBinding(CheckBox.IsEnabledProperty, isEnabledBinding);
            }
            return optionsStackPanel;
        }

        /// <summary>
        /// カテゴリ別の色付きボールの使い方の説明を作る。
        /// </summary>
        /// <returns>カテゴリ別の色付きボールの使い方の説明</returns>
        private StackPanel CreateColorBallDescription()
        {
            var stackPanel = new StackPanel();
            // Without a view model an empty panel is returned, and the caller still adds it.
            if (OptionViewModel == null)
            {
                return stackPanel;
            }

            // 一行目
            StackPanel titleStackPanel = new StackPanel()
            {
                Orientation = Orientation.Horizontal
            };
            var legendStackPanel = new StackPanel()
            {
                Orientation = Orientation.Horizontal
            };
            // 順不同に付け加えていく
            var solidColorBrushes = new SolidColorBrush[]{
            new SolidColorBrush(Colors.LimeGreen),
            new SolidColorBrush(Colors.Gold),
            new SolidColorBrush(Colors.Red),
            new SolidColorBrush(Colors.Gray)
            };
            // solidColorBrushes and labels pair by index and match the outputs of
            // FixedValueCadSupportColorConverter. Lime green is for fixed values other than "0"
            // and "1", gold for "1", red for "0", and gray for a false CAD support flag.
            var labels = new string[]{
            "Parameter available", "Always converted", "N/A in translator", "N/A in CAD"
            };

            // 見出しは固定
            var sourceCadTitle = new Label()
            {
                Content = OptionViewModel.SourceCad.Name,
                FontWeight = FontWeights.ExtraBold,
                FontStyle = FontStyles.Italic,
                FontSize = 24
            };
            var arrowTitle = new Label()
            {
                Content = " -> ",
                FontWeight = FontWeights.ExtraBold,
                FontStyle = FontStyles.Italic,
                FontSize = 24
            };
            var targetCadTitle = new Label()
            {
                Content = OptionViewModel.TargetCad.Name,
                FontWeight = FontWeights.ExtraBold,
                FontStyle = FontStyles.Italic,
                FontSize = 24
            };

            // The title reads source CAD name, arrow, target CAD name. SourceCad and TargetCad are
            // not null-checked here; GenerateBasicOptions returns before calling this when either
            // is null.
            titleStackPanel.Children.Add(sourceCadTitle);
            titleStackPanel.Children.Add(arrowTitle);
            titleStackPanel.Children.Add(targetCadTitle);
            stackPanel.Children.Add(titleStackPanel);

            // カテゴリ別の色付きボールの使い方の説明（横の並び）
            for (long index = 0; index < 4; index++)
            {
                // The loop runs a fixed four times, so both arrays need at least four entries.
                // Each pair adds a ball followed by its text.
                var tmpEllipse = new Ellipse()
                {
                    Height = 18,
                    Width = 18,
                    Fill = solidColorBrushes[index],
                    Margin = new Thickness(5, 0, 0, 0),
                };
                var panelItem = new Label()
                {
                    Content = labels[index],
                };
                legendStackPanel.Children.Add(tmpEllipse);
                legendStackPanel.Children.Add(panelItem);
            }
            stackPanel.Children.Add(legendStackPanel);
            return stackPanel;
        }

        /// <summary>
        /// カテゴリ用のGroupBoxを作成するファクトリメソッド
        /// </summary>
        private static GroupBox CreateBasicCategoryGroupBox(string label)
        {
            // The group has only a dark-blue, size-14 header label and the shared margin; callers
            // must set Content themselves.
            return new GroupBox
            {
                Header = new Label
                {
                    Content = label,
                    Foreground = EmphasisStringBrush,
                    FontSize = 14,
                },
                Margin = BasicOptionMargin,
            };
        }
        #endregion
    }
}
