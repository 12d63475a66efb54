// Stand-in for the Windows assembly System.DirectoryServices (namespace
// System.DirectoryServices.ActiveDirectory): the machine's domain and its domain controllers, read from
// the directory kept in HostState (directory.json). A host without a domain is a workgroup machine.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WindowsHost;

namespace System.DirectoryServices.ActiveDirectory
{
    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
    }

    public class Domain : IDisposable
    {
        private Domain(HostDomain domain)
        {
            Name = domain.Name;
            DomainControllers = new DomainControllerCollection(domain.DomainControllers.Select(dc => new DomainController(dc, this)).ToList());
        }

        public string Name { get; private set; }

        public DomainControllerCollection DomainControllers { get; private set; }

        public static Domain GetCurrentDomain()
        {
            // Unlike Windows, where the current domain follows the caller's security context and
            // can differ from the computer's domain, this stub gives the same host domain as
            // GetComputerDomain.
            return Load("Current security context is not associated with an Active Directory domain or forest.");
        }

        public static Domain GetComputerDomain()
        {
            return Load("The local computer is not joined to a domain or the domain cannot be contacted.");
        }

        private static Domain Load(string notFound)
        {
            var dir = HostState.Read();
            if (!DirectoryHost.HasDomain(dir))
                throw new ActiveDirectoryObjectNotFoundException(notFound);
            return new Domain(dir.Domain);
        }

        public void Dispose()
        {
        }
    }

    public class DomainController
    {
        internal DomainController(string name, Domain domain)
        {
            Name = name;
            Domain = domain;
        }

        /// <summary>The controller's DNS host name (FQDN).</summary>
        public string Name { get; private set; }

        public Domain Domain { get; private set; }
    }

    public class DomainControllerCollection : IEnumerable
    {
        private readonly List<DomainController> controllers;

        internal DomainControllerCollection(List<DomainController> controllers)
        {
            this.controllers = controllers;
        }

        public IEnumerator GetEnumerator()
        {
            return controllers.GetEnumerator();
        }
    }
}
