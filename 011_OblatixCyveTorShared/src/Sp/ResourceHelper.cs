using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Shared.Sp
{
    public static partial class ResourceHelper
    {
        /// <summary>
        /// The text of the embedded resource with exactly this manifest name, looked for in the
        /// calling assembly first, then in every loaded assembly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetStringResource(string name)
        {
            var callingAssembly = Assembly.GetCallingAssembly();
            var assemblies = new[] { callingAssembly }
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => a != callingAssembly && !a.IsDynamic));

            foreach (var assembly in assemblies)
            {
                using (var stream = assembly.GetManifestResourceStream(name))
                {
                    if (stream == null)
                        continue;
                    using (var reader = new StreamReader(stream))
                        return reader.ReadToEnd();
                }
            }

            throw new InvalidOperationException($"Embedded resource '{name}' was not found.");
        }
    }
}
