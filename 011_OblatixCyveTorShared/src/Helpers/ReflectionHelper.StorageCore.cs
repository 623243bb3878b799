using System;
using System.Linq;
using System.Reflection;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class ReflectionHelper
    {
        /// <summary>
        /// The types that load; an assembly whose types cannot be read gives none.
        /// </summary>
        public static Type[] GetTypesOrEmpty(this Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
            catch (Exception)
            {
                return new Type[0];
            }
        }

        public static bool ImplementsInterface<T>(this Type type)
        {
            return typeof(T).IsInterface && typeof(T).IsAssignableFrom(type);
        }
    }
}
