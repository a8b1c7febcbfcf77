// Stand-in for the UltraMap framework: the catalogs of installed assemblies and their version check (Core.Assemblies).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.UltraCam.Core.Managed;

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Assemblies
{
    /// <summary>Names the assemblies of one context (catalog).</summary>
    public interface IAssemblyLoaderArgs
    {
        string Context { get; }
        IEnumerable<string> AssemblyFiles { get; }
    }

    [DataContract]
    public class AssemblyVersionInfo
    {
        [DataMember] public string Context { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Version { get; set; }
    }

    /// <summary>An installed assembly, with the versions it references and the versions installed beside it.</summary>
    public class AssemblyCatalogEntry
    {
        public AssemblyCatalogEntry(AssemblyName name, IEnumerable<ValuePair<AssemblyName, Version>> dependencies)
        {
            Name = name;
            Dependencies = dependencies.ToList();
        }

        public AssemblyName Name { get; private set; }
        public string FullName { get { return Name.FullName; } }

        /// <summary>Referenced assembly (Value1) and the version installed here (Value2).</summary>
        public List<ValuePair<AssemblyName, Version>> Dependencies { get; private set; }
    }

    public class AssemblyContextList
    {
        private readonly Dictionary<string, List<AssemblyCatalogEntry>> m_Catalogs = new Dictionary<string, List<AssemblyCatalogEntry>>();

        public void Add(string context, AssemblyCatalogEntry entry)
        {
            if (!m_Catalogs.ContainsKey(context))
                m_Catalogs[context] = new List<AssemblyCatalogEntry>();
            m_Catalogs[context].Add(entry);
        }

        public List<AssemblyCatalogEntry> GetCatalog(string context)
        {
            List<AssemblyCatalogEntry> catalog;
            return m_Catalogs.TryGetValue(context, out catalog) ? catalog : null;
        }

        public List<AssemblyVersionInfo> ToAssemblyVersionInfo()
        {
            return m_Catalogs.SelectMany(c => c.Value.Select(e => new AssemblyVersionInfo { Context = c.Key, Name = e.Name.Name, Version = e.Name.Version.ToString() })).ToList();
        }
    }

    public static class AssemblyHelper
    {
        /// <summary>True when an installed dependency differs in major or minor version (or, unless allowed, in build and revision).</summary>
        public static bool HasMajorMinorVersionConflict(AssemblyCatalogEntry assemblyInfo, bool allowRevisionDifferences)
        {
            return assemblyInfo.Dependencies.Any(d =>
            {
                Version referenced = d.Value1.Version, installed = d.Value2;
                return referenced.Major != installed.Major || referenced.Minor != installed.Minor
                    || (!allowRevisionDifferences && (referenced.Build != installed.Build || referenced.Revision != installed.Revision));
            });
        }
    }

    public static class AssemblyDependencyCollector
    {
        /// <summary>The .dll and .exe files beside the running program.</summary>
        public static IEnumerable<string> GetAssemblyFilesBesideProgram()
        {
            return Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").Concat(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.exe"));
        }

        /// <summary>Catalogs each context's assemblies with their references to the assemblies installed beside the program.</summary>
        public static Status CollectDependencies(out AssemblyContextList installedAssemblies, List<IAssemblyLoaderArgs> loaderArgs)
        {
            var status = new Status();
            installedAssemblies = new AssemblyContextList();

            var installed = new Dictionary<string, Version>();
            foreach (string file in GetAssemblyFilesBesideProgram())
            {
                try
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(file);
                    installed[name.Name] = name.Version;
                }
                catch (Exception)
                {
                    // not an assembly
                }
            }

            foreach (IAssemblyLoaderArgs args in loaderArgs)
            {
                foreach (string file in args.AssemblyFiles)
                {
                    try
                    {
                        Assembly assembly = Assembly.LoadFrom(file);
                        var dependencies = assembly.GetReferencedAssemblies()
                            .Where(r => installed.ContainsKey(r.Name))
                            .Select(r => new ValuePair<AssemblyName, Version>(r, installed[r.Name]));
                        installedAssemblies.Add(args.Context, new AssemblyCatalogEntry(assembly.GetName(), dependencies));
                    }
                    catch (Exception ex)
                    {
                        status.AddError("Cannot load assembly <" + file + "> of <" + args.Context + ">: " + ex.Message);
                    }
                }
            }
            return status;
        }
    }
}
