/*
 * Represents a named placement of a child Component under a parent Component. It carries a
 * transformation matrix string and a dictionary of user attributes that AddUserAttribute fills.
 */
using System.Collections.Generic;

namespace Elysium.ComponentLib
{
    public class Instance : Relation
    {
        public string Name { get; set; }
        public string TransformationMatrix { get; set; }
        public Dictionary<string, Component.ComponentAttribute> UserAttributes { get; set; }

        public Instance(string instanceName, string transformationMatrix, Component parent, Component child)
        {
            Name = instanceName;
            TransformationMatrix = transformationMatrix;
            UserAttributes = new Dictionary<string, Component.ComponentAttribute>();
            Parent = parent;
            Child = child;
        }

        /// <summary>
        /// Assigning through the indexer replaces any attribute already stored under the same key
        /// instead of throwing, and the stored object is returned.
        /// </summary>
        public Component.ComponentAttribute AddUserAttribute(string key, string value, string type = "ElString")
        {
            UserAttributes[key] = new Component.ComponentAttribute(type, value);
            return UserAttributes[key];
        }
    }
}
