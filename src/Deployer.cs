/*
 * Turns an XML deployment description into Package objects and then installs them into the COM+
 * catalog. LoadXml reads every package element, with its file list and component settings, into a
 * dictionary keyed by package name. Deploy then walks that dictionary, shutting down and
 * reinstalling each package. Status messages from each Package and Component are relayed through
 * this class's StatusChanged event. LoadXml and Deploy also raise that event directly without a
 * null check, so a handler must be attached before either is called, as Program does. LoadXml must
 * run before Deploy, which does nothing when no packages were loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using COMAdmin;
using System.Diagnostics;
using System.Collections;

namespace RegComPlus
{
    internal class Deployer
    {
        public event InstallEventHandler StatusChanged;

        IDictionary<string, Package> Packages
        {
            get { return m_cPackages; }
        }

        /// <summary>
        /// Only LoadXml fills this. A second LoadXml call on the same instance adds to it, and a
        /// package name already present makes Add throw, which LoadXml reports as a load failure.
        /// </summary>
        IDictionary<string, Package> m_cPackages = null;

        public Deployer()
        {
            m_cPackages = new Dictionary<string, Package>();
        }

        ~Deployer()
        {
            m_cPackages = null;
        }

        /// <summary>
        /// Returns value of attribute
        /// </summary>
        private string GetAttributeValue(XmlNode XmlNode, string Name)
        {
            return GetAttributeValue(XmlNode, Name, null);
        }

        /// <summary>
        /// Returns value of attribute
        /// </summary>
        private string GetAttributeValue(XmlNode XmlNode, string Name, string DefaultValue)
        {
            if (null == XmlNode)
                throw new ArgumentNullException();

            XmlNode Attribute = XmlNode.Attributes.GetNamedItem(Name);
            if (null == Attribute)
                return DefaultValue;

            // An attribute that is present but empty is treated like a missing one. So name=""
            // yields the default (null for the two-argument overload), and LoadXml rejects it as
            // missing.
            string Value = Attribute.Value.Length > 0 ? Attribute.Value : DefaultValue;

            Attribute = null;
            return Value;
        }

        /// <summary>
        /// Load installation package definition Xml
        /// </summary>
        public bool LoadXml(string WorkingDirectory, string ConfigurationXml)
        {
            bool Return = true;
            XmlDocument Reg = null;
            XmlNodeList Applications = null;

            try
            {
                Reg = new XmlDocument();
                // With no resolver, external DTDs or entities referenced by the configuration are
                // not fetched while parsing.
                Reg.XmlResolver = null;
                Reg.LoadXml(ConfigurationXml);

                // Matches package elements at any depth, not only under the root, so each one
                // anywhere in the document becomes a package.
                Applications = Reg.SelectNodes("//package");

                foreach (XmlNode Application in Applications)
                {
                    string sName = GetAttributeValue(Application, "name");
                    if (null == sName)
                        throw new Exception("Invalid configuration, package name attribute not found.\n" + Application.InnerXml);

                    // Create the new package
                    Package Package = new Package();
                    // Constructing the Package above already connects to the COM+ catalog, so
                    // loading a configuration needs catalog access even before Deploy runs.
                    Package.Name = sName;
                    // Only isolation="server" (any case) makes a server application; a missing or
                    // other value gives a library application. The three flags below likewise need
                    // the literal text true. AccessChecksEnabled is never set here, so it stays
                    // false.
                    Package.IsServerApplication = StringComparer.OrdinalIgnoreCase.Equals(GetAttributeValue(Application, "isolation"), "server");
                    Package.IsRunWhenIdle = StringComparer.OrdinalIgnoreCase.Equals(GetAttributeValue(Application, "run_when_idle"), "true");
                    Package.IsQueued = StringComparer.OrdinalIgnoreCase.Equals(GetAttributeValue(Application, "queued"), "true");
                    Package.IsQueueListening = StringComparer.OrdinalIgnoreCase.Equals(GetAttributeValue(Application, "queue_listening"), "true");
                    Package.StatusChanged += new InstallEventHandler(PackageStatusChanged);

                    // Add application files
                    XmlNodeList Files = Application.SelectNodes("./files/*");
                    if (null == Files)
                        throw new Exception("Invalid configuration, no files defined in package.\n" + Application.InnerXml);

                    // A package without any file element fails the whole load, not just that
                    // package.
                    if (0 == Files.Count)
                        throw new Exception("Invalid configuration, no files defined in package.\n" + Application.InnerXml);

                    int i = 0;
                    Package.Files = new string[Files.Count];

                    // A file name that exists as given, absolute or relative to the process's
                    // current directory, is kept. Otherwise it is joined to WorkingDirectory, so
                    // a.dll missing from the current directory becomes a.dll inside
                    // WorkingDirectory.
                    foreach (XmlNode File in Files)
                    {
                        string sFile = GetAttributeValue(File, "name");
                        if (null == sFile)
                            throw new Exception("Invalid configuration, file name attribute not found.\n" + Application.InnerXml);

                        // Look for non-qualified path, these files should be in the working directory
                        Package.Files[i] = System.IO.File.Exists(sFile) ? sFile : Path.Combine(WorkingDirectory, sFile);
                        i++;
                    }

                    // Configure components
                    XmlNodeList Components = Application.SelectNodes("./components/*");

                    // Unlike files, components are optional. An empty list leaves
                    // Package.Components empty, and Install then applies no component settings.
                    foreach (XmlNode Component in Components)
                    {
                        string sComponentName = GetAttributeValue(Component, "name");
                        if (null == sComponentName)
                            throw new Exception("Invalid configuration, component name attribute not found.\n" + Application.InnerXml);

                        RegComPlus.Component CurrentComponent = new RegComPlus.Component();
                        CurrentComponent.Name = sComponentName;
                        // Missing or empty attributes fall back to the integers 3 and 2, which are
                        // cast straight to the COM+ enums without range checks. Non-numeric text
                        // makes int.Parse throw and fails the load.
                        CurrentComponent.Transactions = (COMAdminTransactionOptions)int.Parse(GetAttributeValue(Component, "transactions", "3"));
                        CurrentComponent.Synchronization = (COMAdminSynchronizationOptions)int.Parse(GetAttributeValue(Component, "synchronization", "2"));
                        // JIT defaults to on; only a value other than true, such as false, turns
                        // it off.
                        CurrentComponent.JIT = StringComparer.OrdinalIgnoreCase.Equals(GetAttributeValue(Component, "jit", "true"), "true");
                        CurrentComponent.ConstructorString = GetAttributeValue(Component, "constructor_string");
                        CurrentComponent.StatusChanged += new InstallEventHandler(ComponentStatusChanged);

                        // Component names must be unique within a package, since Add throws on a
                        // duplicate key and the default comparer is case-sensitive.
                        Package.Components.Add(sComponentName, CurrentComponent);
                    }

                    // The package is stored only after all its files and components parsed.
                    // Packages stored before a failing one stay in the dictionary.
                    Packages.Add(sName, Package);
                    Files = null;
                    Components = null;
                }
            }
            catch (Exception ex)
            {
                Return = false;
                // Any failure, from malformed XML to a bad attribute, ends the load at that point
                // and is reported with its stack trace.
                StatusChanged(this, "Error loading configuration, " + ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                Reg = null;
                Applications = null;
            }

            return Return;
        }


        /// <summary>
        /// Shutdown, then reinstall packages
        /// </summary>
        public bool Deploy()
        {
            bool Return = true;

            try
            {
                // Packages are processed in the dictionary's enumeration order. An Install failure
                // is already reported by the Package and only clears the result, so later packages
                // still deploy. An exception here, for example from Shutdown, stops the remaining
                // ones.
                foreach (KeyValuePair<string, Package> KVP in Packages)
                {
                    Package Package = KVP.Value;

                    StatusChanged(this, "\nDeploying " + Package.Name);

                    Package.Shutdown();
                    if (!Package.Install())
                        Return = false;

                    Package = null;
                }
            }
            catch (Exception ex)
            {
                Return = false;
                StatusChanged(this, "Deployment error. " + ex.Message);
            }

            return Return;
        }

        /// <summary>
        /// Both relays pass the original Source through, so listeners see the Package or Component
        /// that raised the message.
        /// </summary>
        private void PackageStatusChanged(object Source, string Description)
        {
            StatusChanged(Source, Description);
        }

        private void ComponentStatusChanged(object Source, string Description)
        {
            StatusChanged(Source, Description);
        }
    }
}
