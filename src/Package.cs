/*
 * Represents one COM+ application and applies it to the local COM+ catalog. The constructor opens
 * the catalog and populates a snapshot of its Applications collection, which every later lookup
 * scans. Install finds the application by name or adds a new one, then runs Configure, AddFiles
 * and ConfigureComponents in that order. This way settings are saved before files are installed,
 * and components exist for configuring once their files are in. Catalog objects are released with
 * Marshal.ReleaseComObject once no longer needed. Failures are reported through StatusChanged,
 * which has no null check and so needs a subscriber.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using COMAdmin;

namespace RegComPlus
{
    internal class Package
    {
        public event InstallEventHandler StatusChanged;

        /// <summary>
        /// Both handles are created once per instance and released in the finalizer. The
        /// Applications collection is populated only in the constructor, so applications created
        /// elsewhere afterwards are not seen by lookups.
        /// </summary>
        COMAdmin.ICOMAdminCatalog m_cCatalog = null;
        COMAdmin.ICatalogCollection m_cApplications = null;

        // Application settings
        private string m_sName = null;
        private bool m_bIsServerApplication = false;
        private bool m_bIsRunWhenIdle = false;
        private bool m_bIsQueued = false;
        private bool m_bIsQueueListening = false;
        /// <summary>
        /// Only the six-argument constructor sets this. Packages loaded by Deployer install with
        /// application access checks off.
        /// </summary>
        private bool m_bAccessChecksEnabled = false;

        // Assembly files
        private string[] m_arFiles = null;

        // COM+ Components
        private IDictionary<string, Component> m_cComponents = null;

        public string Name
        {
            get { return m_sName; }
            set { m_sName = value; }
        }

        public bool IsServerApplication
        {
            get { return m_bIsServerApplication; }
            set { m_bIsServerApplication = value; }
        }

        public bool IsRunWhenIdle
        {
            get { return m_bIsRunWhenIdle; }
            set { m_bIsRunWhenIdle = value; }
        }

        public bool IsQueued
        {
            get { return m_bIsQueued; }
            set { m_bIsQueued = value; }
        }

        public bool IsQueueListening
        {
            get { return m_bIsQueueListening; }
            set { m_bIsQueueListening = value; }
        }

        public bool AccessChecksEnabled
        {
            get { return m_bAccessChecksEnabled; }
            set { m_bAccessChecksEnabled = value; }
        }

        public string[] Files
        {
            get { return m_arFiles; }
            set { m_arFiles = value; }
        }

        /// <summary>
        /// Keyed by component name with the default, case-sensitive comparer. The dictionary is
        /// created in the constructor, and callers fill it through this getter.
        /// </summary>
        public IDictionary<string, Component> Components
        {
            get { return m_cComponents; }
        }

        public Package()
        {
            // Connecting and populating here means every Package, even one never installed, reads
            // the whole application list.
            m_cCatalog = new COMAdminCatalog();
            m_cApplications = (ICatalogCollection)m_cCatalog.GetCollection("Applications");
            m_cApplications.Populate();
            m_cComponents = new Dictionary<string, Component>();
        }

        public Package(string Name, bool IsServerApplication, bool IsRunWhenIdle, bool IsQueued, bool IsQueueListening, bool AccessChecksEnabled)
            : this()
        {
            this.Name = Name;
            this.IsServerApplication = IsServerApplication;
            this.IsRunWhenIdle = IsRunWhenIdle;
            this.IsQueued = IsQueued;
            this.IsQueueListening = IsQueueListening;
            this.AccessChecksEnabled = AccessChecksEnabled;
        }

        /// <summary>
        /// Releases the catalog handles on the finalizer thread. The IsComObject checks keep
        /// non-COM objects away from ReleaseComObject, which only accepts COM objects.
        /// </summary>
        ~Package()
        {
            if (null != m_cCatalog && Marshal.IsComObject(m_cCatalog))
                Marshal.ReleaseComObject(m_cCatalog);
            m_cCatalog = null;

            if (null != m_cApplications && Marshal.IsComObject(m_cApplications))
                Marshal.ReleaseComObject(m_cApplications);
            m_cApplications = null;
        }

        public void Shutdown()
        {
            int Index = -1;

            // Shutdown is silent when no application with this name exists, so calling it before a
            // first install does nothing.
            if (GetPackage(Name, ref Index))
            {
                // ShutdownApplication takes the name, not the index found above; the lookup only
                // confirms the application exists.
                m_cCatalog.ShutdownApplication(Name);
                StatusChanged(this, "Package " + Name + " shutdown.");
            }
        }

        public bool Install()
        {
            ICatalogObject Package = null;

            try
            {
                // Install or configure the package
                if (!GetPackage(Name, ref Package))
                {
                    // A newly added application object has no name yet. Configure sets it and
                    // saves the collection, which creates it in the catalog.
                    Package = (ICatalogObject)m_cApplications.Add();
                }

                // Configure must save before AddFiles, since InstallComponent addresses the
                // application by name. ConfigureComponents then reads the components that AddFiles
                // registered.
                Configure(ref Package);
                AddFiles();
                ConfigureComponents(ref Package);

                StatusChanged(this, "Package " + Name + " installed.");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure in the three steps is reported and turned into false. Steps already
                // completed, such as saved settings or installed files, are not undone.
                StatusChanged(this, "Error installing package " + Name + ", " + ex.Message);
                return false;
            }
            finally
            {
                // Releases the application object whether it came from the lookup or from Add.
                if (null != Package && Marshal.IsComObject(Package))
                    Marshal.ReleaseComObject(Package);
                Package = null;
            }
        }

        public void Uninstall()
        {
            int Index;

            // presume shutdown called first.
            if (null == m_cApplications)
                return;

            Index = -1;
            if (GetPackage(Name, ref Index))
            {
                // Index is the position found in this same Applications collection, so Remove
                // deletes the matched application before the change is saved.
                m_cApplications.Remove(Index);
                m_cApplications.SaveChanges();
                StatusChanged(this, "Package " + Name + " uninstalled.");
            }
        }

        private void Configure(ref ICatalogObject Package)
        {
            if (null == Package)
                throw new ArgumentNullException();

            // Configure the package
            Package.set_Value("Name", Name);
            // Every setting is rewritten on each install, so an existing application takes the
            // configured values. Its Description is stamped with the current local time.
            Package.set_Value("Activation", IsServerApplication ? COMAdminActivationOptions.COMAdminActivationServer : COMAdminActivationOptions.COMAdminActivationLibrary);
            Package.set_Value("RunForever", IsRunWhenIdle ? 1 : 0);
            Package.set_Value("QueuingEnabled", IsQueued ? 1 : 0);
            Package.set_Value("QueueListenerEnabled", IsQueueListening ? 1 : 0);
            Package.set_Value("ApplicationAccessChecksEnabled", AccessChecksEnabled ? 1 : 0);
            Package.set_Value("AccessChecksLevel", COMAdminAccessChecksLevelOptions.COMAdminAccessChecksApplicationLevel);
            Package.set_Value("Description", "Created by RegComPlus on " + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));
            m_cApplications.SaveChanges();

            StatusChanged(this, "Package " + Name + " configured.");
        }

        private void AddFiles()
        {
            int i;
            string[] arError;

            // Deployer always sets Files, but a Package built directly with the constructors has
            // none and fails here.
            if (null == Files)
                throw new Exception("No files specified in package.");

            for (i = 0; i < Files.Length; i++)
            {
                try
                {
                    // Files install one at a time with empty type library and proxy arguments. The
                    // first failure stops the loop, and files installed before it are not removed.
                    m_cCatalog.InstallComponent(Name, Files[i], "", "");
                }
                catch (Exception ex)
                {
                    // When the catalog's ErrorInfo collection has entries, they replace ex.Message
                    // in the report, one per line.
                    arError = GetErrors();
                    string sMsg = arError != null ? string.Join("\n", arError) : ex.Message;
                    throw new Exception("Failed adding " + Files[i] + "\n" + sMsg);
                }
            }
            m_cApplications.SaveChanges();
        }

        private void ConfigureComponents(ref ICatalogObject Package)
        {
            ICatalogCollection Components = null;
            ICatalogObject Component;
            int i;

            if (null == Package)
                throw new ArgumentNullException();

            try
            {
                // The Components collection is scoped to this application through its Key.
                Components = (ICatalogCollection)m_cApplications.GetCollection("Components", Package.Key);
                Components.Populate();

                for (i = 0; i < Components.Count; i++)
                {
                    Component = (ICatalogObject)Components[i];

                    // Catalog components whose name has no entry in this.Components keep their
                    // current settings. Configured names that match no catalog component are
                    // ignored silently. The lookup is case-sensitive.
                    if (this.Components.ContainsKey(Component.Name.ToString()))
                    {
                        this.Components[Component.Name.ToString()].Configure(ref Component);
                    }

                    // Each catalog component is released before the next is fetched, whether or
                    // not it was configured.
                    if (null != Component && Marshal.IsComObject(Component))
                        Marshal.ReleaseComObject(Component);
                    Component = null;
                }
                // One SaveChanges commits all component edits together after the loop.
                Components.SaveChanges();
            }
            catch (Exception ex)
            {
                string[] arError = GetErrors();
                string sMsg = arError != null ? string.Join("\n", arError) : ex.Message;
                // Errors are rethrown with ErrorInfo detail for Install to report as a failed
                // install.
                throw new Exception("Failed configuring components, " + sMsg);
            }
            finally
            {
                if (null != Components && Marshal.IsComObject(Components))
                    Marshal.ReleaseComObject(Components);
                Components = null;
            }
        }

        /// <summary>
        /// Hands the matched catalog object to the caller, who then owns it and must release it, as
        /// Install does in its finally block.
        /// </summary>
        private bool GetPackage(string Name, ref ICatalogObject Package)
        {
            int Index = -1;

            return GetPackage(Name, ref Package, ref Index);
        }

        /// <summary>
        /// Used where only existence or position matters. The matched object is released before
        /// returning, while Index keeps the matched position.
        /// </summary>
        private bool GetPackage(string Name, ref int Index)
        {
            ICatalogObject Package = null;
            bool bReturn = GetPackage(Name, ref Package, ref Index);

            if (null != Package && Marshal.IsComObject(Package))
                Marshal.ReleaseComObject(Package);
            Package = null;

            return bReturn;
        }

        /// <summary>
        /// Scans the populated Applications collection, comparing names with
        /// CurrentCultureIgnoreCase, so MyApp matches myapp. On a match it stops with Package
        /// holding the live object and Index its position. Otherwise each object is released,
        /// Package ends null and Index equals Count. A null Name returns false and leaves both
        /// arguments as they were.
        /// </summary>
        private bool GetPackage(string Name, ref ICatalogObject Package, ref int Index)
        {
            bool bExists = false;

            if (null == Name)
                return false;

            for (Index = 0; Index < m_cApplications.Count; Index++)
            {
                Package = (ICatalogObject)m_cApplications[Index];

                if (0 == StringComparer.CurrentCultureIgnoreCase.Compare(Name, Package.Name))
                {
                    bExists = true;
                    break;
                }

                if (null != Package && Marshal.IsComObject(Package))
                    Marshal.ReleaseComObject(Package);
                Package = null;
            }
            return bExists;
        }

        /// <summary>
        /// Returns errors from catalog DLL registration
        /// </summary>
        private string[] GetErrors()
        {
            ICatalogCollection Errors = null;
            string[] arReturn = null;
            int i;

            try
            {
                Errors = (ICatalogCollection)m_cCatalog.GetCollection("ErrorInfo");
                Errors.Populate();

                // Initialize to number of errors returned; none gives null, so callers fall back to
                // the exception's message.
                arReturn = 0 < Errors.Count ? new string[Errors.Count] : null;

                for (i = 0; i < Errors.Count; i++)
                {
                    ICatalogObject Error = (ICatalogObject)Errors[i];
                    // Each ErrorCode is an HRESULT. GetExceptionForHR turns it into an exception
                    // only to borrow its message, giving lines of the form name: message.
                    int ErrorCode = int.Parse(Error.get_Value("ErrorCode").ToString());
                    Exception ex = Marshal.GetExceptionForHR(ErrorCode);
                    arReturn[i] = Error.Name.ToString() + ": " + ex.Message;

                    if (null != Error && Marshal.IsComObject(Error))
                        Marshal.ReleaseComObject(Error);
                    Error = null;
                }
            }
            finally
            {
                if (null != Errors && Marshal.IsComObject(Errors))
                    Marshal.ReleaseComObject(Errors);
                Errors = null;
            }

            return arReturn;
        }
    }
}
