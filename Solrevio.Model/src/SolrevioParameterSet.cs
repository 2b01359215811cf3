/*
 * Builds one section of a parameter file as text: a "[name]" header, a "key=value" line for each
 * entry of ParameterList in list order, then the user's extra lines, with AppendLine ending each
 * line.
 */
using System.Collections.Generic;
using System.Text;

namespace Solrevio.Model
{
    /// <summary>
    /// パラメータファイルの1セクション
    /// </summary>
    public class SolrevioParameterSet
    {
        public SolrevioParameterSet(string sectionName)
        {
            ParameterSection = sectionName;
            ParameterList = new List<SolrevioParameter>();
            // Starts empty rather than null, so a new set produces no extra lines.
            AdditionalText = "";
        }

        public string ParameterSection { get; set; }

        public List<SolrevioParameter> ParameterList { get; set; }

        /// <summary>
        /// 利用者が書き足した "キー=値" の行 (後に書くので、同じキーなら上書きする)
        /// </summary>
        public string AdditionalText { get; set; }

        /// <summary>
        /// "[セクション]" の行、"キー=値" の行、追加テキストを並べたパラメータファイルの文字列
        /// </summary>
        public string GenerateParameterText()
        {
            var text = new StringBuilder();
            text.AppendLine($"[{ParameterSection}]");
            foreach (var parameter in ParameterList)
            {
                text.AppendLine($"{parameter.Key}={parameter.Value}");
            }
            if (!string.IsNullOrEmpty(AdditionalText))
            {
                // Trailing line breaks are trimmed so that AppendLine adds exactly one;
                // "a=1\r\n\r\n" becomes "a=1" plus one newline, with no blank line after it.
                text.AppendLine(AdditionalText.TrimEnd('\r', '\n'));
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// パラメータ (キーと値)
    /// </summary>
    public class SolrevioParameter
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
