/*
 * Picks a brush from two bound booleans for a WPF multi-binding. If values[1] is false the brush
 * is gray; otherwise values[0] true gives lime green and false gives gold. A new SolidColorBrush
 * is created on every call.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// 基本オプションの３項目の色用のコンバーター
    /// </summary>
    public class CanControlCanConvertColorConverter : IMultiValueConverter
    {
        /// <summary>
        /// 得られた変数から画面描画に用いる色を作る
        /// </summary>
        /// <param name="values">変数群</param>
        /// <param name="targetType">基本オプションと同一の型を想定</param>
        /// <param name="parameter">未使用</param>
        /// <param name="culture">未使用</param>
        /// <returns>画面描画に用いる色</returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both values are unboxed as bool before any check, so an unset or non-boolean binding
            // value throws InvalidCastException. The order of checks makes gray win, so (true,
            // false) gives gray.
            var isDefaultControl = (bool)values[0];
            if (!(bool)values[1])
            {
                return new SolidColorBrush(Colors.Gray);
            }
            else if (isDefaultControl)
            {
                return new SolidColorBrush(Colors.LimeGreen);
            }
            else
            {
                return new SolidColorBrush(Colors.Gold);
            }
        }

        /// <summary>
        /// 未実装
        /// </summary>
        /// <param name="value">変数</param>
        /// <param name="targetTypes">基本オプションと同一の型を想定</param>
        /// <param name="parameter">未使用</param>
        /// <param name="culture">未使用</param>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
