/*
 * Holds one link between a parent and a child Component; both ends are publicly settable and stay
 * null until assigned.
 */
using System.Xml.Serialization;

namespace Elysium.ComponentLib
{
    public class Relation
    {
        public Component Parent
        {
            get;
            set;
        }
        public Component Child
        {
            get;
            set;
        }

        /// <summary>
        /// デフォルト コンストラクタ
        /// </summary>
        public Relation()
        {
        }
    }
}
