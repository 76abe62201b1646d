/*
 * Keeps one lazily made instance per contract type, found by scanning loaded assemblies for a
 * class whose Export attribute names that type, beside a table of named factories that SetGetter
 * fills and named Resolve calls anew each time. Both tables are static and shared by every caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DiContainer
{
    public static class DiContainer
    {
        /// <summary>
        /// Also the lock object, so one thread scans and creates per type.
        /// </summary>
        private static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        private static readonly ConcurrentDictionary<string, Func<object>> getters = new ConcurrentDictionary<string, Func<object>>();

        /// <summary>
        /// The one instance of the class exported for T, or null when nothing exports it. An export
        /// from another assembly, such as a brand module, takes the place of one in T's own.
        /// </summary>
        public static T Resolve<T>()
        {
            lock (instances)
            {
                if (!instances.TryGetValue(typeof(T), out var instance))
                {
                    var contract = typeof(T).Assembly;
                    var exported = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => a == contract || a.GetReferencedAssemblies().Any(n => n.Name == contract.GetName().Name))
                        .SelectMany(a => a.GetTypes())
                        .Where(t => t.GetCustomAttribute<ExportAttribute>()?.ContractType == typeof(T))
                        .OrderBy(t => t.Assembly == contract)
                        .FirstOrDefault();
                    // Nothing is cached here, so an assembly loaded later can still supply T.
                    if (exported == null)
                    {
                        return default;
                    }

                    // Needs a parameterless constructor on the exported class.
                    instance = Activator.CreateInstance(exported);
                    instances[typeof(T)] = instance;
                }

                return (T)instance;
            }
        }

        public static T Resolve<T>(string name)
        {
            // An unknown name gives default rather than throwing.
            return getters.TryGetValue(name, out var getter) ? (T)getter() : default;
        }

        public static void SetGetter(string name, Func<object> getter)
        {
            getters[name] = getter;
        }
    }
}
