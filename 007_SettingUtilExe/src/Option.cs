using System;
using System.Collections.Generic;

namespace SettingUtilExe
{
    /// <summary>
    /// コマンドライン引数 "/Name:Value" と "/Name" を名前 (大文字小文字を区別しない) で引けるようにします。
    /// </summary>
    internal class Option
    {
        private readonly Dictionary<string, string> switches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal Option(string[] args)
        {
            foreach (var arg in args)
            {
                if (!arg.StartsWith("/"))
                {
                    continue;
                }
                var colon = arg.IndexOf(':');
                if (colon < 0)
                {
                    switches[arg.Substring(1)] = string.Empty;
                }
                else
                {
                    switches[arg.Substring(1, colon - 1)] = arg.Substring(colon + 1);
                }
            }
        }

        /// <summary>The switch's value, null when it was not given.</summary>
        internal string this[string name]
        {
            get { return switches.TryGetValue(name, out var value) ? value : null; }
        }

        internal bool Has(string name)
        {
            return switches.ContainsKey(name);
        }

        /// <summary>The comma-separated values of a switch, e.g. /CadId:a,b.</summary>
        internal string[] List(string name)
        {
            return string.IsNullOrEmpty(this[name]) ? new string[0] : this[name].Split(',');
        }
    }
}
