// Stand-in for IIS's management API (Microsoft.Web.Administration), which only IIS provides. It is a plain
// in-memory server with only the members the setup program calls, holding what a new IIS holds: one site
// with an http binding on port 80 and its root application, and one .NET 4 application pool in integrated
// mode. Changes last as long as the process; CommitChanges has nothing further to write.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode { Integrated, Classic }

    public enum OverrideMode { Inherit, Allow, Deny }

    public sealed class ServerManager : IDisposable
    {
        /// <summary>
        /// Sites, pools and configuration are static, so every ServerManager shares one state and
        /// sees changes made through another even before they are committed, whereas IIS's
        /// ServerManager loads its own copy of the configuration for each instance.
        /// </summary>
        private static readonly SiteCollection sites = new SiteCollection { new Site("Default Web Site") };
        private static readonly ApplicationPoolCollection applicationPools = new ApplicationPoolCollection
        {
            new ApplicationPool { Name = "DefaultAppPool", ManagedRuntimeVersion = "v4.0", ManagedPipelineMode = ManagedPipelineMode.Integrated }
        };
        private static readonly Configuration applicationHostConfiguration = new Configuration();

        public SiteCollection Sites { get { return sites; } }

        public ApplicationPoolCollection ApplicationPools { get { return applicationPools; } }

        public Configuration GetApplicationHostConfiguration()
        {
            return applicationHostConfiguration;
        }

        public void CommitChanges() { }

        public void Dispose() { }
    }

    public class SiteCollection : List<Site> { }

    public class Site
    {
        public Site(string name)
        {
            Name = name;
            Bindings.Add(new Binding { Protocol = "http", BindingInformation = "*:80:" });
            Applications.Add("/", @"%SystemDrive%\inetpub\wwwroot").ApplicationPoolName = "DefaultAppPool";
        }

        public string Name { get; private set; }

        public ApplicationCollection Applications { get; } = new ApplicationCollection();

        public List<Binding> Bindings { get; } = new List<Binding>();
    }

    public class Binding
    {
        public string Protocol { get; set; }

        public string BindingInformation { get; set; }
    }

    public class ApplicationCollection : List<Application>
    {
        public Application this[string path]
        {
            get { return this.FirstOrDefault(application => application.Path == path); }
        }

        public Application Add(string path, string physicalPath)
        {
            var application = new Application { Path = path };
            application.VirtualDirectories["/"] = new VirtualDirectory { PhysicalPath = physicalPath };
            Add(application);
            return application;
        }
    }

    public class Application
    {
        public string Path { get; set; }

        public string ApplicationPoolName { get; set; }

        public Dictionary<string, VirtualDirectory> VirtualDirectories { get; } = new Dictionary<string, VirtualDirectory>();
    }

    public class VirtualDirectory
    {
        public string PhysicalPath { get; set; }
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
        public ApplicationPool this[string name]
        {
            get { return this.FirstOrDefault(pool => pool.Name == name); }
        }
    }

    public class ApplicationPool
    {
        public string Name { get; set; }

        public string ManagedRuntimeVersion { get; set; }

        public ManagedPipelineMode ManagedPipelineMode { get; set; }
    }

    public class Configuration
    {
        private readonly Dictionary<string, ConfigurationSection> sections = new Dictionary<string, ConfigurationSection>();

        /// <summary>
        /// Any section path is accepted, and a new section starting at OverrideMode.Inherit is made
        /// on first use, whereas IIS raises an error for a section its schema does not define.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            ConfigurationSection section;
            if (!sections.TryGetValue(sectionPath + "@" + locationPath, out section))
                sections[sectionPath + "@" + locationPath] = section = new ConfigurationSection();
            return section;
        }
    }

    public class ConfigurationSection
    {
        public OverrideMode OverrideMode { get; set; }
    }
}
