/*
 * Reads a text resource embedded in the executing assembly under wwwroot, naming it "<assembly
 * name>.wwwroot.<resourceName>". Nested folders must therefore be passed dot-separated, and a
 * missing resource throws InvalidOperationException.
 */
using System.IO;
using System.Reflection;

namespace Eureka.Utils
{
    public static class ResourceHelper
    {
        public static string ReadEmbeddedResource(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyName = assembly.GetName().Name;
            var resourcePath = $"{assemblyName}.wwwroot.{resourceName}";

            using var stream = assembly.GetManifestResourceStream(resourcePath);
            if (stream == null)
            {
                throw new System.InvalidOperationException($"Resource '{resourcePath}' not found.");
            }

            // StreamReader picks the encoding from a byte order mark and otherwise reads UTF-8.
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
