/*
 * Maps a bound string and a bound boolean to a brush for a WPF multi-binding. If the boolean is
 * false the brush is gray; otherwise the string "0" gives red, "1" gives gold and any other value
 * gives lime green. OptionWindow feeds it FixedValues[i] and CadSupports[i] for each colour ball,
 * and its legend labels these four colours.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// 基本オプションの３項目の色用のコンバーター
    /// </summary>
    public class FixedValueCadSupportColorConverter : IMultiValueConverter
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
            // The string cast runs before the boolean check, so a non-string value throws even
            // when the result would be gray. A null value passes the cast and, with true, falls
            // through to lime green.
            var defaultValue = (String)values[0];

            if (!(bool)values[1])
            {
                return new SolidColorBrush(Colors.Gray);
            }

            switch (defaultValue)
            {
                case "0":
                    return new SolidColorBrush(Colors.Red);
                case "1":
                    return new SolidColorBrush(Colors.Gold);
                default:
                    return new SolidColorBrush(Colors.LimeGreen);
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
