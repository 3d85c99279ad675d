using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace CyroTo.Models.ATCommands
{
    /// <summary>
    /// Finds a product's AT command by name: the ATCommandInfo subclasses of the loaded assemblies
    /// (the product plug-ins) are looked up by Name and Target.
    /// </summary>
    public static class ATCmdIndex
    {
        /// <summary>
        /// Command names used through nameof.
        /// </summary>
        public enum Keys
        {
            get_lanip,
            get_lanmask,
            get_dhcpen,
            get_dhcpddns,
            set_lanip,
            set_lanmask,
            set_dhcpddns,
            set_dhcpen
        }

        private static readonly ConcurrentDictionary<(string, string), ATCommandInfo> cache = new ConcurrentDictionary<(string, string), ATCommandInfo>();

        /// <summary>
        /// Returns null when no loaded assembly holds the command.
        /// </summary>
        public static ATCommandInfo Get(string name, string product)
        {
            if (cache.TryGetValue((name, product), out var info)) return info;

            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().Where(i => !i.IsDynamic).SelectMany(GetTypes))
            {
                // A type whose base cannot load (a WPF control where WPF is absent, as on Mono) holds no command.
                try { if (type.IsAbstract || !typeof(ATCommandInfo).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null) continue; }
                catch (TypeLoadException) { continue; }
                var cmd = (ATCommandInfo)Activator.CreateInstance(type);
                if (cmd.Name == name && cmd.Target == product)
                {
                    return cache.GetOrAdd((name, product), cmd);
                }
            }
            return null;
        }

        private static Type[] GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(i => i != null).ToArray();
            }
        }
    }
}
