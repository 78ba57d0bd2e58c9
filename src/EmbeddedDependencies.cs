/*
 * Lets the runtime find libraries bundled inside the program. Install hooks AssemblyResolve once,
 * and Resolve loads the matching embedded resource from bytes and caches it by simple name under a
 * single lock. A cached assembly is returned only when its version is not lower than the one
 * requested and its public key token matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DorroLix
{
    static class EmbeddedDependencies
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, Assembly> loaded =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        static bool installed;

        public static void Install()
        {
            lock (gate)
            {
                if (installed) { return; }
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                installed = true;
            }
        }

        /// <summary>
        /// Culture-specific requests return null. A loaded assembly stays cached even after a
        /// request rejects it, so each resource is loaded at most once; a request for 2.0 against a
        /// bundled 1.5 gets null.
        /// </summary>
        static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            var requested = new AssemblyName(args.Name);
            if (!string.IsNullOrEmpty(requested.CultureName)) { return null; }
            string resource = "DorroLix.Dependencies." + requested.Name + ".dll";
            lock (gate)
            {
                Assembly candidate;
                if (!loaded.TryGetValue(requested.Name, out candidate))
                {
                    using (Stream stream = typeof(EmbeddedDependencies).Assembly.GetManifestResourceStream(resource))
                    {
                        if (stream == null) { return null; }
                        using (var memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            candidate = Assembly.Load(memory.ToArray());
                        }
                    }
                    loaded.Add(requested.Name, candidate);
                }
                AssemblyName actual = candidate.GetName();
                if (requested.Version != null && requested.Version > actual.Version) { return null; }
                return PinCipher.Equal(requested.GetPublicKeyToken(), actual.GetPublicKeyToken()) ? candidate : null;
            }
        }
    }
}
