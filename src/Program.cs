/*
 * Console front end that installs COM+ applications. With no arguments it reads commands in a
 * loop; one argument is treated as a configuration file, and two as a DLL and package name. Both
 * paths end in DeployByXml, which runs a Deployer's LoadXml and then Deploy. Progress and errors
 * are printed to the console and caught here, so a failed deployment is only visible in the
 * printed messages.
 */
using System;
using System.Linq;
using COMAdmin;
using System.Xml;
using System.Reflection;
using System.IO;

namespace RegComPlus
{
    /// <summary>
    /// Shared by Deployer, Package, Component and Program for status messages. Source is the
    /// reporting object, or null when Program reports for itself.
    /// </summary>
    delegate void InstallEventHandler(object Source, string Description);

    class Program
    {
        /// <summary>
        /// Installs a package into COM+
        /// </summary>
        static void Main(string[] args)
        {
            // Without arguments the loop runs until a line reading exit, in any case, or the end
            // of input. Blank lines are skipped.
            if (null == args || 0 == args.Length)
            {
                while (true)
                {
                    Console.Write("> ");
                    string sCommand = Console.ReadLine();
                    if (null == sCommand || StringComparer.OrdinalIgnoreCase.Equals(sCommand, "exit"))
                        break;

                    if (0 == sCommand.Trim().Length)
                        continue;

                    // Splits on runs of spaces and uses only the first two parts: "a.dll Pkg" gives
                    // dll a.dll and package Pkg, and any further words are dropped, so paths or
                    // names with spaces cannot be given interactively.
                    sCommand = sCommand.Trim();
                    if (sCommand.IndexOf(" ") > 0)
                    {
                        string[] ar = sCommand.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        Deploy(ar[0], ar[1]);
                    }
                    else
                    {
                        // A single word is taken as a configuration file name.
                        Deploy(sCommand);
                    }
                }
            }
            else if (1 == args.Length)
            {
                Deploy(args[0]);
            }
            else if (2 == args.Length)
            {
                Deploy(args[0], args[1]);
            }
            else
            {
                // Three or more arguments are rejected, so a path containing spaces must be quoted
                // to arrive as one argument.
                Console.WriteLine("Unknown command '" + string.Join(" ", args) + "' expected\n[dll file name] [package name]\n[config file name].");
            }
        }

        /// <summary>
        /// Deploy a single dll file into the named package
        /// </summary>
        static void Deploy(string DllName, string PackageName)
        {
            if (null == DllName)
                throw new ArgumentNullException();

            if (null == PackageName)
                throw new ArgumentNullException();

            // A DLL not found as given is looked up next to the executable, through Deployer's
            // file lookup against this directory.
            string Path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Escaping keeps quotes and angle brackets in the names from breaking the generated
            // XML. A package named a'b becomes a&apos;b inside the attribute and parses back to
            // a'b.
            string Xml = string.Format("<package name='{0}'><files><file name='{1}'/></files></package>", System.Security.SecurityElement.Escape(PackageName), System.Security.SecurityElement.Escape(DllName));

            DeployByXml(Path, Xml);
        }

        /// <summary>
        /// Deploy based on file name, containing XML configuration
        /// </summary>
        static void Deploy(string ConfigFile)
        {
            XmlDocument Xml = null;

            if (null == ConfigFile)
                throw new ArgumentNullException();

            try
            {
                // The configuration file's own directory becomes the working directory for
                // relative DLL names it lists. If the file is found only next to the executable,
                // that directory is used instead.
                string Path = System.IO.Path.GetDirectoryName(ConfigFile);

                if (!File.Exists(ConfigFile))
                {
                    Path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string CombinedPath = System.IO.Path.Combine(Path, ConfigFile);

                    // Check in the base path
                    if (!File.Exists(CombinedPath))
                        throw new Exception("Invalid command or config file name '" + ConfigFile + "' expected\n[dll file name] [package name]\n[config file name].");

                    ConfigFile = CombinedPath;
                }

                Xml = new XmlDocument();
                Xml.XmlResolver = null;
                // The document is loaded here only to check it and is then passed on as OuterXml,
                // which Deployer parses again.
                Xml.Load(ConfigFile);

                DeploymentStatusChanged(null, "Configuration " + ConfigFile + " loaded.");

                DeployByXml(Path, Xml.OuterXml);
            }
            catch (Exception ex)
            {
                // A missing file or malformed XML is printed, and nothing is deployed.
                DeploymentStatusChanged(null, ex.Message);
            }
            finally
            {
                Xml = null;
            }
        }

        /// <summary>
        /// Deploys a set of files
        /// </summary>
        static private void DeployByXml(string WorkingDirectory, string Xml)
        {
            if(null == Xml)
                throw new ArgumentNullException();

            try
            {
                bool bReturn;
                Deployer Register = new Deployer();
                Register.StatusChanged += new InstallEventHandler(DeploymentStatusChanged);

                // Load configuration definition
                bReturn = Register.LoadXml(WorkingDirectory, Xml);
                // Configuration errors stop here before anything is installed, because Deploy is
                // never reached.
                if (!bReturn)
                    throw new Exception("Deployment failed due to invalid configuration, see above errors.");

                // Install packages
                bReturn = Register.Deploy();
                // Deploy returns false if any package failed, even when others installed.
                if (!bReturn)
                    throw new Exception("Deployment failed due to internal error, see above errors.");

                DeploymentStatusChanged(null, "Deployment complete.");
                Console.WriteLine("");
            }
            catch (Exception ex)
            {
                DeploymentStatusChanged(null, ex.Message);
            }
        }

        /// <summary>
        /// Source is ignored; only the message text is printed.
        /// </summary>
        static private void DeploymentStatusChanged(object Source, string Description)
        {
            Console.WriteLine(Description);
        }
    }
}
