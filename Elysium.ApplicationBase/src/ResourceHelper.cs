using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace Elysium.ApplicationBase
{
    /// <summary>
    /// Provides the helper method to retrieve the resources in the application
    /// </summary>
    public class ResourceHelper
    {
        /// <summary>
        /// Gets a value that indicates whether this instance exists
        /// </summary>
        /// <param name="resourcePath">The resource path.</param>
        /// <returns>A value that indicates whether this instance exists.</returns>
        public static bool ResourceExists(string resourcePath)
        {
            // This checks the assembly of this library, not the calling application.
            return ResourceExists(Assembly.GetExecutingAssembly(), resourcePath);
        }

        /// <summary>
        /// Gets a value that indicates whether this instance exists
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="resourcePath">The resource path.</param>
        /// <returns>A value that indicates whether this instance exists.</returns>
        public static bool ResourceExists(Assembly assembly, string resourcePath)
        {
            var paths = GetResourcePaths(assembly);

            // Keys in the .g resource are stored lower-cased, so the lookup lowers the path before
            // comparing; "Images/Logo.png" matches "images/logo.png".
            var lowerCasePath = resourcePath.ToLower();

            return paths.Contains(lowerCasePath);
        }

        /// <summary>
        /// Gets the resource paths.
        /// </summary>
        public static IEnumerable<object> GetResourcePaths(Assembly assembly)
        {
            // The resource set is looked up for the current thread culture, with fallback to
            // parent cultures enabled.
            var culture = Thread.CurrentThread.CurrentCulture;
            // WPF compiles XAML and loose resources into the "<AssemblyName>.g" resource; for an
            // assembly named App this is "App.g".
            var resourceName = assembly.GetName().Name + ".g";
            var resourceManager = new ResourceManager(resourceName, assembly);
            try
            {
                var resourceSet = resourceManager.GetResourceSet(culture, true, true);

                foreach (System.Collections.DictionaryEntry resource in resourceSet)
                {
                    // Keys are yielded lazily; the finally block runs only once the caller
                    // finishes or disposes the enumeration.
                    yield return resource.Key;
                }
            }
            finally
            {
                resourceManager.ReleaseAllResources();
            }
        }
    }
}
