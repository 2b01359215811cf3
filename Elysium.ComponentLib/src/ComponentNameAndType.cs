/*
 * Pairs a component's name and type as two strings passed to StringComparable, exposing both
 * through get-only properties.
 */
namespace Elysium.ComponentLib
{
    public class ComponentNameAndType : StringComparable
    {
        public string ComponentName
        { get => string1; }

        public string ComponentType
        { get => string2; }

        public ComponentNameAndType(string componentName, string componentType) : base(componentName, componentType)
        { }

    }
}
