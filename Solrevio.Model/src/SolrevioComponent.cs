/*
 * One conversion component with its CAD settings, its parameters and its nested internal
 * components. The parameter section is taken from the configuration when one is given.
 * OverwriteParameter reuses that section to rebuild a null ParameterSet before it sets a key.
 */
using System.Collections.Generic;
using System.Linq;

namespace Solrevio.Model
{
    /// <summary>
    /// 変換の1コンポーネント (ライタ、リーダ、DEK、オプティマイザのサービス) とそのCAD設定、パラメータ
    /// </summary>
    public class SolrevioComponent
    {
        /// <summary>
        /// Kept so that OverwriteParameter can recreate ParameterSet with the same section after it
        /// has been set to null.
        /// </summary>
        private readonly string _parameterSection;

        public SolrevioComponent(string serviceId, SolrevioConfiguration solrevioConfiguration)
        {
            ServiceId = serviceId;
            // JSON から復元するときは solrevioConfiguration が null で、セクション名は ParameterSet と共に復元される
            _parameterSection = solrevioConfiguration?.GetParameterSectionByServiceId(serviceId) ?? serviceId;
            ParameterSet = new SolrevioParameterSet(_parameterSection);
            InternalComponentList = new List<SolrevioComponent>();
        }

        public string ServiceId { get; set; }

        public CadConfiguration CadConfiguration { get; set; }

        public bool IsDefaultCadVersion { get; set; }

        public SolrevioParameterSet ParameterSet { get; set; }

        public List<SolrevioComponent> InternalComponentList { get; set; }

        /// <summary>
        /// パラメータの値を上書きする (無ければ加える)
        /// </summary>
        public void OverwriteParameter(string keyName, string value)
        {
            // ParameterSet has a public setter and can be null, so it is rebuilt on demand rather
            // than dereferenced.
            if (ParameterSet == null)
            {
                ParameterSet = new SolrevioParameterSet(_parameterSection);
            }
            // Keys are matched exactly and case-sensitively; only the first match is updated, and
            // later duplicates keep their values.
            var parameter = ParameterSet.ParameterList.FirstOrDefault(p => p.Key == keyName);
            if (parameter == null)
            {
                ParameterSet.ParameterList.Add(new SolrevioParameter() { Key = keyName, Value = value });
            }
            else
            {
                parameter.Value = value;
            }
        }
    }
}
