// Stand-in for IIS's configuration API (Microsoft.Web.Administration), which no registry here serves
// and whose host, IIS, does not run here. It reads and writes an applicationHost.config file for
// real: the one that the environment variable APPHOST_CONFIG names, else applicationHost.config in
// the working directory. Only the members that IISPoolReg calls are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ProcessModelIdentityType
    {
        SpecificUser,
        ApplicationPoolIdentity
    }

    /// <summary>
    /// This stub's enum declares only Classic, while the library's also has Integrated; the stub
    /// writes the member name to the file, so that difference in numeric values never shows there.
    /// </summary>
    public enum ManagedPipelineMode
    {
        Classic
    }

    public class ServerManager : IDisposable
    {
        private readonly string path = Environment.GetEnvironmentVariable("APPHOST_CONFIG") ?? "applicationHost.config";
        private readonly XDocument document;

        public ServerManager()
        {
            // Changes stay in memory until CommitChanges writes the whole file back.
            document = XDocument.Load(path);
            XElement host = document.Root.Element("system.applicationHost");
            ApplicationPools = new ApplicationPoolCollection(host.Element("applicationPools"));
            Sites = new SiteCollection(host.Element("sites"));
        }

        public ApplicationPoolCollection ApplicationPools { get; }

        public SiteCollection Sites { get; }

        public void CommitChanges()
        {
            document.Save(path);
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike the library, which releases its configuration
        /// objects; here the file is read whole in the constructor and nothing stays open.
        /// </summary>
        public void Dispose()
        {
        }

        // Returns the named child of an element, adding it when it is not there yet.
        internal static XElement Child(XElement parent, string name)
        {
            XElement child = parent.Element(name);
            if (child == null)
                parent.Add(child = new XElement(name));
            return child;
        }

        // Returns the child element of that tag whose name attribute is name, or null.
        internal static XElement Named(XElement parent, string tag, string name)
        {
            return parent.Elements(tag).FirstOrDefault(e => (string)e.Attribute("name") == name);
        }
    }

    public class ApplicationPoolCollection
    {
        private readonly XElement pools;

        internal ApplicationPoolCollection(XElement pools)
        {
            this.pools = pools;
        }

        public ApplicationPool this[string name]
        {
            get
            {
                XElement pool = ServerManager.Named(pools, "add", name);
                return pool == null ? null : new ApplicationPool(pool);
            }
        }

        public ApplicationPool Add(string name)
        {
            // Pools are keyed by their name, which must be non-empty and not taken yet.
            if (String.IsNullOrEmpty(name))
                throw new ArgumentException("An application pool needs a non-empty name.");
            if (this[name] != null)
                throw new ArgumentException("Application pool '" + name + "' would be a duplicate: that name is taken.");
            XElement pool = new XElement("add", new XAttribute("name", name));
            pools.Add(pool);
            return new ApplicationPool(pool);
        }
    }

    /// <summary>
    /// Pool settings here have setters only, while the library's properties can also be read back.
    /// </summary>
    public class ApplicationPool
    {
        private readonly XElement element;

        internal ApplicationPool(XElement element)
        {
            this.element = element;
        }

        public ApplicationPoolProcessModel ProcessModel => new ApplicationPoolProcessModel(ServerManager.Child(element, "processModel"));

        public ApplicationPoolRecycling Recycling => new ApplicationPoolRecycling(ServerManager.Child(element, "recycling"));

        public string ManagedRuntimeVersion { set => element.SetAttributeValue("managedRuntimeVersion", value); }

        public bool AutoStart { set => element.SetAttributeValue("autoStart", value); }

        public bool Enable32BitAppOnWin64 { set => element.SetAttributeValue("enable32BitAppOnWin64", value); }

        public ManagedPipelineMode ManagedPipelineMode { set => element.SetAttributeValue("managedPipelineMode", value); }

        public long QueueLength { set => element.SetAttributeValue("queueLength", value); }
    }

    public class ApplicationPoolProcessModel
    {
        private readonly XElement element;

        internal ApplicationPoolProcessModel(XElement element)
        {
            this.element = element;
        }

        public ProcessModelIdentityType IdentityType { set => element.SetAttributeValue("identityType", value); }

        public string UserName { set => element.SetAttributeValue("userName", value); }

        public string Password { set => element.SetAttributeValue("password", value); }

        public TimeSpan IdleTimeout { set => element.SetAttributeValue("idleTimeout", value.ToString()); }
    }

    public class ApplicationPoolRecycling
    {
        private readonly XElement element;

        internal ApplicationPoolRecycling(XElement element)
        {
            this.element = element;
        }

        public ApplicationPoolPeriodicRestart PeriodicRestart => new ApplicationPoolPeriodicRestart(ServerManager.Child(element, "periodicRestart"));
    }

    public class ApplicationPoolPeriodicRestart
    {
        private readonly XElement element;

        internal ApplicationPoolPeriodicRestart(XElement element)
        {
            this.element = element;
        }

        public long PrivateMemory { set => element.SetAttributeValue("privateMemory", value); }

        public TimeSpan Time { set => element.SetAttributeValue("time", value.ToString()); }
    }

    public class SiteCollection
    {
        private readonly XElement sites;

        internal SiteCollection(XElement sites)
        {
            this.sites = sites;
        }

        public Site this[string name]
        {
            get
            {
                XElement site = ServerManager.Named(sites, "site", name);
                return site == null ? null : new Site(site);
            }
        }
    }

    public class Site
    {
        private readonly XElement element;

        internal Site(XElement element)
        {
            this.element = element;
        }

        public IEnumerable<Application> Applications => element.Elements("application").Select(a => new Application(a));
    }

    public class Application
    {
        private readonly XElement element;

        internal Application(XElement element)
        {
            this.element = element;
        }

        public string Path => (string)element.Attribute("path");

        public string ApplicationPoolName { set => element.SetAttributeValue("applicationPool", value); }
    }
}
