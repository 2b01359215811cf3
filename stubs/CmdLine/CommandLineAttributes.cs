// Stand-in for the outside CmdLine library: the attributes that mark an option class and its switches.
using System;

namespace CmdLine
{
    /// <summary>
    /// Marks a class whose properties are bound from the command line.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class CommandLineArgumentsAttribute : Attribute
    {
    }

    /// <summary>
    /// Binds a property to the switch /Command (or /Command:value); Default is used when the switch is absent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class CommandLineParameterAttribute : Attribute
    {
        public string Command { get; set; }

        public object Default { get; set; }
    }
}
