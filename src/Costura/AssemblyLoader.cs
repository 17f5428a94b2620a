/*
 * Resolves assemblies the runtime cannot find by loading them from resources embedded in this
 * assembly. Attach subscribes ResolveAssembly to the current AppDomain's AssemblyResolve event
 * once. A request is first matched against already loaded assemblies by name and culture. Failing
 * that, it is looked up by lowercase, culture-prefixed name in assemblyNames, the compressed
 * resource is inflated and loaded, and symbols are added when symbolNames has an entry. Names that
 * cannot be resolved go into nullCache, so repeat requests return null at once. The static
 * constructor fills both lookup tables before any member runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Costura
{
    static class AssemblyLoader
    {
        /// <summary>
        /// A null culture maps to "", so it compares equal to the invariant culture, whose Name is
        /// empty.
        /// </summary>
        static string CultureToString(System.Globalization.CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Scans the loaded assemblies linearly, comparing only simple name and culture without
        /// regard to case; version and public key are ignored, so any loaded version satisfies a
        /// request.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var referencedAssemblyName = assembly.GetName();
                var hasSameAssemblyName = string.Equals(referencedAssemblyName.Name, name.Name, StringComparison.OrdinalIgnoreCase);
                var hasSameCulture = string.Equals(CultureToString(referencedAssemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.OrdinalIgnoreCase);
                if (hasSameAssemblyName && hasSameCulture)
                {
                    return assembly;
                }
            }
            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            // Copies until Read returns 0, which marks the end of the source stream.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A ".compressed" resource is inflated in full into a MemoryStream, which is rewound so
        /// the reader starts at byte 0 and Length is known. The resource and deflate streams are
        /// disposed before returning. Other resources are returned as raw manifest streams.
        /// </summary>
        static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            if (fullName.EndsWith(".compressed"))
            {
                using (var arch = executingAssembly.GetManifestResourceStream(fullName))
                using (var deflate = new System.IO.Compression.DeflateStream(arch, System.IO.Compression.CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflate, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }
            return executingAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the key has no entry, and ReadFromEmbeddedResources treats that as
        /// "not embedded".
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        /// <summary>
        /// Guards nullCache because AssemblyResolve can be raised on several threads; only cache
        /// reads and writes are locked, not the loading itself.
        /// </summary>
        static object nullCacheLock = new object();
        /// <summary>
        /// Keyed by the full requested name string, so requests that differ in version or key are
        /// cached separately.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            // Returning the loaded copy keeps a second copy of the same assembly from being loaded
            // out of the embedded bytes.
            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // Failure is cached before the retargetable fallback, so the fallback
                    // Assembly.Load by name is tried only on the first failed request for that
                    // name.
                    nullCache[e.Name] = true;
                }
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        public static void Attach()
        {
            // Only the first caller sees the old value 0 and subscribes; any later call sees 1 and
            // returns, so the handler is never added twice.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // The key is the lowercase simple name, prefixed with the culture for satellite
            // assemblies: "Foo" with culture "de" becomes "de.foo", and "Foo" with a neutral
            // culture becomes "foo".
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }
            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames,assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }
            // Symbols are optional; without a symbolNames entry, the assembly bytes are loaded
            // alone.
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }
            return Assembly.Load(assemblyData);
        }

        static byte[] ReadStream(Stream stream)
        {
            // Sizes the buffer from Length, which the MemoryStream from LoadStream always
            // provides.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();
        /// <summary>
        /// 0 until Attach first runs, then 1.
        /// </summary>
        static int isAttached;

        /// <summary>
        /// The keys use the lowercase form that ReadFromEmbeddedResources builds, and every value
        /// ends in ".compressed", so LoadStream inflates each one. Only some entries have symbols.
        /// A repeated key would make Add throw, and the type would then fail to initialize.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("afip.scrap.cierrefactura.lib", "costura.afip.scrap.cierrefactura.lib.dll.compressed");
            symbolNames.Add("afip.scrap.cierrefactura.lib", "costura.afip.scrap.cierrefactura.lib.pdb.compressed");
            assemblyNames.Add("afip.scrap.permisoembarque", "costura.afip.scrap.permisoembarque.dll.compressed");
            symbolNames.Add("afip.scrap.permisoembarque", "costura.afip.scrap.permisoembarque.pdb.compressed");
            assemblyNames.Add("alpha.scrap.afipshared", "costura.alpha.scrap.afipshared.dll.compressed");
            symbolNames.Add("alpha.scrap.afipshared", "costura.alpha.scrap.afipshared.pdb.compressed");
            assemblyNames.Add("alpha.utilidades.general", "costura.alpha.utilidades.general.dll.compressed");
            assemblyNames.Add("alpha.utilidades.general.entidades", "costura.alpha.utilidades.general.entidades.dll.compressed");
            symbolNames.Add("alpha.utilidades.general.entidades", "costura.alpha.utilidades.general.entidades.pdb.compressed");
            symbolNames.Add("alpha.utilidades.general", "costura.alpha.utilidades.general.pdb.compressed");
            assemblyNames.Add("alpha.utilidades.general.sesion", "costura.alpha.utilidades.general.sesion.dll.compressed");
            assemblyNames.Add("alpha.utilidadescalnonix.generallib", "costura.alpha.utilidadescalnonix.generallib.dll.compressed");
            symbolNames.Add("alpha.utilidadescalnonix.generallib", "costura.alpha.utilidadescalnonix.generallib.pdb.compressed");
            assemblyNames.Add("autoitx3.assembly", "costura.autoitx3.assembly.dll.compressed");
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("damnet", "costura.damnet.dll.compressed");
            assemblyNames.Add("dapper", "costura.dapper.dll.compressed");
            assemblyNames.Add("dotnetzip", "costura.dotnetzip.dll.compressed");
            symbolNames.Add("dotnetzip", "costura.dotnetzip.pdb.compressed");
            assemblyNames.Add("exceldatareader", "costura.exceldatareader.dll.compressed");
            assemblyNames.Add("generalutil", "costura.generalutil.dll.compressed");
            assemblyNames.Add("htmlagilitypack", "costura.htmlagilitypack.dll.compressed");
            symbolNames.Add("htmlagilitypack", "costura.htmlagilitypack.pdb.compressed");
            assemblyNames.Add("icsharpcode.sharpziplib", "costura.icsharpcode.sharpziplib.dll.compressed");
            assemblyNames.Add("log4net", "costura.log4net.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("npoi", "costura.npoi.dll.compressed");
            assemblyNames.Add("npoi.ooxml", "costura.npoi.ooxml.dll.compressed");
            assemblyNames.Add("npoi.openxml4net", "costura.npoi.openxml4net.dll.compressed");
            assemblyNames.Add("npoi.openxmlformats", "costura.npoi.openxmlformats.dll.compressed");
            assemblyNames.Add("sharpcompress", "costura.sharpcompress.dll.compressed");
            assemblyNames.Add("system.valuetuple", "costura.system.valuetuple.dll.compressed");
        }
    }
}
