using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elysium.SolrevioLite
{
    /// <summary>
    /// The generic entry of INgxConnector: a CAD add-in calls any public method of the connector
    /// by name, its arguments as a JSON object keyed by parameter name.
    /// </summary>
    public partial class NgxConnector
    {
        /// <summary>
        /// Runs the public instance method methodName whose parameters the input names (a missing
        /// one takes its default), by the names INgxConnector gives them, which the add-in knows,
        /// else by the connector's own. outputJson holds "ReturnValue" and each out parameter by name;
        /// on failure (no such method, an argument that does not convert, an error in the method)
        /// it holds "Error" and the result is false.
        /// </summary>
        public bool Invoke(string methodName, string inputJson, out string outputJson)
        {
            try
            {
                var input = string.IsNullOrEmpty(inputJson) ? new JObject() : JObject.Parse(inputJson);
                var method = typeof(INgxConnector).GetMethods().Concat(GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                    .Where(m => m.Name == methodName && m.Name != nameof(Invoke))
                    .OrderByDescending(m => m.GetParameters().Count(p => input[p.Name] != null))
                    .FirstOrDefault(m => m.GetParameters().All(p => p.IsOut || p.IsOptional || input[p.Name] != null));
                if (method == null)
                {
                    throw new MissingMethodException(GetType().Name, methodName);
                }
                var parameters = method.GetParameters();
                var arguments = parameters.Select(p =>
                {
                    var type = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                    if (input[p.Name] != null)
                        return input[p.Name].ToObject(type);
                    return p.IsOut ? null : p.HasDefaultValue ? p.DefaultValue : null;
                }).ToArray();
                object returnValue;
                try
                {
                    returnValue = method.Invoke(this, arguments);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException ?? e;
                }
                var output = new JObject();
                if (method.ReturnType != typeof(void))
                {
                    output["ReturnValue"] = returnValue == null ? JValue.CreateNull() : JToken.FromObject(returnValue);
                }
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType.IsByRef)
                    {
                        output[parameters[i].Name] = arguments[i] == null ? JValue.CreateNull() : JToken.FromObject(arguments[i]);
                    }
                }
                outputJson = output.ToString(Formatting.None);
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Invoke {methodName}", e);
                outputJson = new JObject { ["Error"] = e.Message }.ToString(Formatting.None);
                return false;
            }
        }
    }
}
