using System;
using System.IO;
using System.Linq;
using COMAdmin;
using Xunit;

// The tests share the stand-in's catalog file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RegComPlus.Tests
{
    public class ProgramTests : IDisposable
    {
        private static readonly string m_sProgramFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Kept so Dispose can undo the config test's change to the current directory.
        /// </summary>
        private readonly string m_sCurrentDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder.
        /// </summary>
        private readonly string m_sTemp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            File.Delete(Path.Combine(m_sProgramFolder, "COMAdmin.catalog.xml"));
            Directory.CreateDirectory(m_sTemp);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = m_sCurrentDirectory;
            // Recursive, so files the tests wrote there go with the folder.
            Directory.Delete(m_sTemp, true);
        }

        [Fact]
        public void DllIsDeployedIntoLibraryApplication()
        {
            // COMAdmin.dll exports one public, non-abstract class with a parameterless
            // constructor, COMAdminCatalog. Its enums and interfaces are not classes and its other
            // classes are internal, so exactly one component is expected, named by its full name
            // since it has no ProgId.
            string Output = Run(null, "COMAdmin.dll", "Lib");

            Assert.Contains("Package Lib configured.\nPackage Lib installed.\nDeployment complete.", Output);
            ICatalogObject Application = Applications().Single();
            Assert.Equal("Lib", Application.Name);
            // "0" is COMAdminActivationLibrary's number, stored as text.
            Assert.Equal("0", Value(Application, "Activation"));
            Assert.Equal(new[] { "COMAdmin.COMAdminCatalog" }, Components(Application).Select(c => c.Name));
        }

        [Fact]
        public void ConfigBesideProgramDeploysPackagesWithSettingsAndComponents()
        {
            string ConfigFile = Path.Combine(m_sProgramFolder, "deploy.test.xml");
            File.WriteAllText(ConfigFile,
                "<deployment><package name='Orders' isolation='server' run_when_idle='true' queued='true' queue_listening='true'>" +
                "<files><file name='COMAdmin.dll'/></files><components>" +
                "<component name='COMAdmin.COMAdminCatalog' transactions='4' synchronization='3' jit='false' constructor_string='Server=localhost'/>" +
                "</components></package><package name='Shared'><files><file name='COMAdmin.dll'/></files></package></deployment>");
            // Neither the config nor its file is found from here, only beside the program.
            Environment.CurrentDirectory = m_sTemp;

            string Output;
            try
            {
                Output = Run(null, "deploy.test.xml");
            }
            finally
            {
                // The config sits in the shared program folder rather than the temp folder, so it
                // is deleted here even when Run throws.
                File.Delete(ConfigFile);
            }

            Assert.Contains("Component COMAdmin.COMAdminCatalog configured.\nPackage Orders installed.", Output);
            Assert.Contains("Package Shared installed.\nDeployment complete.", Output);
            string[] Settings = { "Activation", "RunForever", "QueuingEnabled", "QueueListenerEnabled" };
            ICatalogObject Orders = Application("Orders");
            // isolation='server' is expected as Activation 1 and each true flag as 1, while
            // Shared, with none of these attributes, gets 0 for all four.
            Assert.Equal(new[] { "1", "1", "1", "1" }, Settings.Select(n => Value(Orders, n)));
            ICatalogObject Shared = Application("Shared");
            Assert.Equal(new[] { "0", "0", "0", "0" }, Settings.Select(n => Value(Shared, n)));
            ICatalogObject Component = Components(Orders).Single();
            // jit='false' is expected as 0, and ConstructionEnabled as 1 alongside the given
            // constructor string.
            Assert.Equal(new[] { "4", "3", "0", "1", "Server=localhost" }, new[] { "Transaction", "Synchronization", "JustInTimeActivation", "ConstructionEnabled", "ConstructorString" }.Select(n => Value(Component, n)));
        }

        [Fact]
        public void RedeployShutsDownAndUpdatesTheApplicationMatchedIgnoringCase()
        {
            Run(null, "COMAdmin.dll", "Other");
            Run(null, "COMAdmin.dll", "Orders");
            object Key = Application("Orders").Key;

            string Output = Run(null, "COMAdmin.dll", "ORDERS");

            Assert.Contains("Package ORDERS shutdown.", Output);
            Assert.Contains("Package ORDERS installed.\nDeployment complete.", Output);
            // Still two, because ORDERS matched Orders instead of adding a third application.
            Assert.Equal(2, Applications().Length);
            // Application compares names by case, so finding ORDERS means the saved name now has
            // the casing given on the last run.
            Assert.Equal(Key, Application("ORDERS").Key);
            // The component key is a hash of the class name, the same on each run, so
            // InstallComponent skips the class already there.
            Assert.Single(Components(Application("ORDERS")));
        }

        [Fact]
        public void PromptTakesLinesUntilExitOrEndOfInput()
        {
            // The lines are an empty line, a blank line, a deploy, an unknown name, exit, and then
            // a deploy that must not run.
            string Output = Run("\n   \nCOMAdmin.dll Lib\nnothere.xml\nexit\nCOMAdmin.dll Never\n");

            // Three prompts with no text between them mean the empty and blank lines printed
            // nothing.
            Assert.StartsWith("> > > ", Output);
            Assert.Contains("Package Lib installed.", Output);
            // The bad name is reported once and does not end the loop.
            Assert.Single(Output.Split('\n'), l => l.Contains("Invalid command or config file name 'nothere.xml'"));

            // With no arguments the program prompts. This input has no exit and no final newline,
            // so end of input stops it after the deploy.
            Run("COMAdmin.dll Last");

            // Never, typed after exit, is absent, and the order is that of the application
            // elements in the catalog file.
            Assert.Equal(new[] { "Lib", "Last" }, Applications().Select(a => a.Name));
        }

        [Fact]
        public void ThreeArgumentsPrintUsageAndDeployNothing()
        {
            // Three arguments fit neither form: a config name, or a dll and a package name.
            string Output = Run(null, "COMAdmin.dll", "Lib", "extra");

            Assert.StartsWith("Unknown command 'COMAdmin.dll Lib extra' expected\n[dll file name] [package name]\n[config file name].", Output);
            Assert.Empty(Applications());
        }

        [Fact]
        public void ConfigErrorsAreReportedAndDeployNothing()
        {
            // A full path to a file that does not exist.
            string Output = Run(null, Path.Combine(m_sTemp, "none.xml"));
            Assert.Contains("Invalid command or config file name '" + Path.Combine(m_sTemp, "none.xml") + "'", Output);

            // The second package has no files, so the whole load fails.
            string ConfigFile = Path.Combine(m_sTemp, "invalid.xml");
            File.WriteAllText(ConfigFile, "<deployment><package name='Good'><files><file name='COMAdmin.dll'/></files></package><package name='Bad'/></deployment>");
            Output = Run(null, ConfigFile);

            Assert.Contains("Error loading configuration, Invalid configuration, no files defined in package.", Output);
            Assert.Contains("Deployment failed due to invalid configuration, see above errors.", Output);
            // No Deploying line and no applications show that Good, valid on its own, was not
            // deployed either.
            Assert.DoesNotContain("Deploying", Output);
            Assert.Empty(Applications());
        }

        [Fact]
        public void DllErrorsReportTheCatalogErrorInfo()
        {
            // The program is given only missing.dll but is expected to report this full path
            // beside itself.
            string MissingFile = Path.Combine(m_sProgramFolder, "missing.dll");
            string BadFile = Path.Combine(m_sTemp, "bad.dll");
            File.WriteAllText(BadFile, "not an assembly");

            string Output = Run(null, "missing.dll", "Missing") + Run(null, BadFile, "Bad");

            // The line after the failure starts with the ErrorInfo entry's name.
            Assert.Contains("Error installing package Missing, Failed adding " + MissingFile + "\n" + MissingFile + ": ", Output);
            Assert.Contains("Error installing package Bad, Failed adding " + BadFile + "\n" + BadFile + ": ", Output);
            // Applications may or may not have been made before the failure, but any that were
            // must hold no components.
            Assert.All(Applications(), a => Assert.Empty(Components(a)));
            Assert.DoesNotContain("Deployment complete.", Output);
        }

        [Fact]
        public void UninstallRemovesTheApplication()
        {
            Run(null, "COMAdmin.dll", "Other");
            Run(null, "COMAdmin.dll", "Lib");
            string Status = null;
            // Built directly rather than through Run, so that Uninstall runs on its own.
            Package Package = new Package();
            // Lowercase, so removing Lib requires a match that ignores case.
            Package.Name = "lib";
            // Keeps only the last status reported.
            Package.StatusChanged += (Source, Description) => Status = Description;

            Package.Uninstall();

            Assert.Equal("Package lib uninstalled.", Status);
            Assert.Equal(new[] { "Other" }, Applications().Select(a => a.Name));
        }

        [Fact]
        public void MissingOrEmptyComponentAttributesTakeDefaultsAndUnknownComponentsChangeNothing()
        {
            string ConfigFile = Path.Combine(m_sTemp, "defaults.xml");
            // Absolute paths, so both assemblies are found from any current directory.
            File.WriteAllText(ConfigFile,
                "<deployment><package name='Lib'><files><file name='" + Path.Combine(m_sProgramFolder, "COMAdmin.dll") + "'/>" +
                "<file name='" + Path.Combine(m_sProgramFolder, "RegComPlus.Tests.dll") + "'/></files><components>" +
                "<component name='COMAdmin.COMAdminCatalog'/>" +
                "<component name='RegComPlus.Tests.ProgramTests' transactions='' synchronization='' jit='' constructor_string=''/>" +
                "<component name='No.Such.Component' transactions='1'/></components></package></deployment>");

            string Output = Run(null, ConfigFile);

            Assert.Contains("Package Lib installed.", Output);
            Assert.DoesNotContain("No.Such.Component", Output);
            ICatalogObject[] Installed = Components(Application("Lib"));
            // ProgramTests is the one public creatable class in the test assembly, and the order
            // follows the files in the config.
            Assert.Equal(new[] { "COMAdmin.COMAdminCatalog", "RegComPlus.Tests.ProgramTests" }, Installed.Select(c => c.Name));
            foreach (ICatalogObject Component in Installed)
            {
                // Empty attributes take the same defaults as missing ones: 3, 2 and 1.
                // ConstructionEnabled is never written, and Value turns its null into an empty
                // string.
                Assert.Equal(new[] { "3", "2", "1", "" }, new[] { "Transaction", "Synchronization", "JustInTimeActivation", "ConstructionEnabled" }.Select(n => Value(Component, n)));
            }
        }

        /// <summary>
        /// Starts the program as a user would, typing Input at its prompt, and returns what it
        /// printed.
        /// </summary>
        private static string Run(string Input, params string[] Args)
        {
            // Saved first and restored in finally, so a failing run does not leave later tests
            // writing into this run's writer.
            TextWriter Out = Console.Out;
            TextReader In = Console.In;
            StringWriter Writer = new StringWriter();
            Console.SetOut(Writer);
            // Null gives an empty reader, so a prompt sees end of input at once.
            Console.SetIn(new StringReader(Input ?? ""));
            try
            {
                // The entry point's one parameter gets Args. An exception it throws comes back
                // wrapped in TargetInvocationException.
                typeof(Deployer).Assembly.EntryPoint.Invoke(null, new object[] { Args });
            }
            finally
            {
                Console.SetOut(Out);
                Console.SetIn(In);
            }
            return Writer.ToString();
        }

        private static ICatalogCollection ApplicationCollection()
        {
            // A new catalog each time, so the file is read fresh.
            return (ICatalogCollection)new COMAdminCatalog().GetCollection("Applications");
        }

        private static ICatalogObject[] Read(ICatalogCollection Collection)
        {
            // The collection is empty until Populate reads the file.
            Collection.Populate();
            return Enumerable.Range(0, Collection.Count).Select(i => (ICatalogObject)Collection[i]).ToArray();
        }

        private static ICatalogObject[] Applications()
        {
            return Read(ApplicationCollection());
        }

        private static ICatalogObject Application(string Name)
        {
            // An exact, case-sensitive match, and Single throws unless exactly one application has
            // the name.
            return Applications().Single(a => Name.Equals(a.Name));
        }

        private static ICatalogObject[] Components(ICatalogObject Application)
        {
            // Components are read from under the application element whose Key matches.
            return Read((ICatalogCollection)ApplicationCollection().GetCollection("Components", Application.Key));
        }

        private static string Value(ICatalogObject Object, string Name)
        {
            // Values come back as text. A value never set gives null, which Convert.ToString turns
            // into an empty string.
            return Convert.ToString(Object.get_Value(Name));
        }
    }
}
