// Stand-in for the outside CmdLine library: splits "/Name:value" switches and binds them to the
// [CommandLineParameter] properties of an option class.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace CmdLine
{
    /// <summary>
    /// One switch of the command line: "/Name:value" gives Command "Name" and Value "value"; a bare "/Name" has no Value.
    /// </summary>
    public class CommandArgument
    {
        public string Command { get; set; }

        public string Value { get; set; }
    }

    public static class CommandLine
    {
        /// <summary>
        /// The command line to parse; this process's own until a program sets another.
        /// </summary>
        public static ICommandEnvironment CommandEnvironment { get; set; } = new ProcessCommandEnvironment();

        /// <summary>
        /// The switches of the command line, in order, without the program (argument 0) and without arguments that are no switch.
        /// </summary>
        public static List<CommandArgument> Tokenize()
        {
            return CommandEnvironment.GetCommandLineArgs()
                .Skip(1)
                .Where(arg => arg.StartsWith("/"))
                .Select(arg =>
                {
                    int colon = arg.IndexOf(':');
                    return colon < 0
                        ? new CommandArgument { Command = arg.Substring(1) }
                        : new CommandArgument { Command = arg.Substring(1, colon - 1), Value = arg.Substring(colon + 1) };
                })
                .ToList();
        }

        /// <summary>
        /// Creates T and sets each [CommandLineParameter] property, inherited ones included, from its switch
        /// (the last one wins), else from Default when one is given; switches that match no property are ignored.
        /// A value that does not convert to the property's type throws a FormatException.
        /// </summary>
        public static T Parse<T>() where T : new()
        {
            var arguments = Tokenize();
            var result = new T();
            foreach (var property in typeof(T).GetProperties())
            {
                var parameter = property.GetCustomAttribute<CommandLineParameterAttribute>(true);
                if (parameter == null)
                {
                    continue;
                }
                var argument = arguments.LastOrDefault(item => item.Command == parameter.Command);
                if (argument != null)
                {
                    // A bare bool switch means true
                    property.SetValue(result, argument.Value == null && property.PropertyType == typeof(bool)
                        ? true
                        : Convert(parameter.Command, argument.Value ?? "", property.PropertyType));
                }
                else if (parameter.Default != null)
                {
                    property.SetValue(result, parameter.Default is string text ? Convert(parameter.Command, text, property.PropertyType) : parameter.Default);
                }
            }
            return result;
        }

        private static object Convert(string command, string value, Type type)
        {
            if (type == typeof(string))
            {
                return value;
            }
            try
            {
                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
            }
            catch (Exception ex)
            {
                throw new FormatException($"Invalid value of /{command}: \"{value}\"", ex);
            }
        }

        /// <summary>
        /// The command line of this process.
        /// </summary>
        private class ProcessCommandEnvironment : ICommandEnvironment
        {
            public string[] GetCommandLineArgs() => Environment.GetCommandLineArgs();
        }
    }
}
