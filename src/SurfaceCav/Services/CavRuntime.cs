/*
 * Redirects requests for two older System.Runtime.CompilerServices.Unsafe versions to the version
 * 6 copy shipped beside this assembly. Initialize must run before a listed library first asks for
 * it: it checks the file's identity, loads it once and registers ResolveUnsafe on the AppDomain.
 * The handler answers only matching requests from listed libraries in the same directory and
 * returns null otherwise, leaving resolution to other handlers or failure.
 */
using System;
using System.IO;
using System.Reflection;

namespace SurfaceCav.Services
{
    public static class CavRuntime
    {
        /// <summary>
        /// Only requests whose name equals one of these strings exactly are redirected.
        /// </summary>
        private const string SmallerAssembly =
            "System.Runtime.CompilerServices.Unsafe, Version=4.0.4.1, " +
            "Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        private const string TargetAssembly =
            "System.Runtime.CompilerServices.Unsafe, Version=4.0.6.0, " +
            "Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        private static readonly object Gate = new object();
        /// <summary>
        /// Non-null only after a successful Initialize; it also acts as the already-initialized
        /// flag.
        /// </summary>
        private static Assembly _unsafe;
        private static string _directory;
        /// <summary>
        /// A per-thread guard, so a resolve raised on the same thread while the handler is running
        /// returns null instead of re-entering it.
        /// </summary>
        [ThreadStatic] private static bool _resolving;

        public static void Initialize()
        {
            // The lock and the null check make repeated or concurrent calls load the assembly and
            // register the handler only once.
            lock (Gate)
            {
                if (_unsafe != null)
                    return;
                _directory = Path.GetDirectoryName(typeof(CavRuntime).Assembly.Location);
                string path = Path.Combine(_directory, "System.Runtime.CompilerServices.Unsafe.dll");
                string name = AssemblyName.GetAssemblyName(path).FullName;
                const string expected =
                    "System.Runtime.CompilerServices.Unsafe, Version=6.0.0.0, " +
                    "Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
                // A file with any other identity throws here; a missing file has already thrown
                // from GetAssemblyName above.
                if (name != expected)
                {
                    throw new InvalidOperationException(
                        "A biblioteca Unsafe v6 do CAV está ausente ou foi substituída. " +
                        "Reinstale o pacote completo.");
                }
                _unsafe = Assembly.LoadFrom(path);
                AppDomain.CurrentDomain.AssemblyResolve += ResolveUnsafe;
            }
        }

        private static Assembly ResolveUnsafe(object sender, ResolveEventArgs args)
        {
            if (_resolving || _unsafe == null)
                return null;
            if (args.Name != SmallerAssembly && args.Name != TargetAssembly)
                return null;
            _resolving = true;
            try
            {
                // A request with no known requester skips these checks and is redirected.
                Assembly requester = args.RequestingAssembly;
                if (requester != null)
                {
                    // IsDynamic is tested first because a dynamic assembly has no Location;
                    // requesters loaded from another directory are not redirected.
                    if (requester.IsDynamic ||
                        !string.Equals(
                            Path.GetDirectoryName(requester.Location),
                            _directory,
                            StringComparison.OrdinalIgnoreCase))
                        return null;
                    string name = requester.GetName().Name;
                    if (name != "System.Memory" &&
                        name != "System.Text.Json" &&
                        name != "System.Text.Encodings.Web" &&
                        name != "SkiaSharp" &&
                        name != "HarfBuzzSharp" &&
                        !name.StartsWith("LiveChartsCore",
                            StringComparison.Ordinal))
                        return null;
                }
                return _unsafe;
            }
            finally
            {
                // Resetting in finally keeps an exception during the checks from leaving the
                // handler disabled for this thread.
                _resolving = false;
            }
        }
    }
}
