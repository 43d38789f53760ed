/*
 * Tests for the RedirectBinding installer against fake machine.config files. Each test points
 * windir at a fresh random temp folder and writes configs under Microsoft.NET there. It then calls
 * Install, and in some tests Rollback with the same state dictionary, and checks the file text,
 * the .del_bak backups and the bindingRedirect elements. The checks are parsed with an XPath that
 * needs the asm.v1 namespace.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using Xunit;

namespace SelreRix.SSIS.SourceAdapters.Setup.Tests
{
    /// <summary>
    /// Calls RedirectBinding as the installer host does, on machine.config files in a temporary
    /// folder that windir points at.
    /// </summary>
    public class RedirectBindingTests : IDisposable
    {
        const string Name = "SelreRix.SSIS.SourceAdapters.DelimitedFileSource2008";
        const string Asm = "urn:schemas-microsoft-com:asm.v1";
        /// <summary>
        /// Opening fragment only: each config constant appends its own children and the closing
        /// dependentAssembly, assemblyBinding, runtime and configuration tags.
        /// </summary>
        const string Entry = "<runtime><assemblyBinding xmlns=\"" + Asm + "\"><dependentAssembly>" +
            "<assemblyIdentity name=\"" + Name + "\" publicKeyToken=\"103567041829a1c2\" culture=\"Neutral\" />";
        const string NoRuntime = "<configuration><appSettings /></configuration>";
        const string OldRedirect = "<configuration>" + Entry +
            "<bindingRedirect oldVersion=\"0.0.0.1-1.0.5.9\" newVersion=\"1.0.6.0\" />" +
            "</dependentAssembly></assemblyBinding></runtime></configuration>";
        const string NoRedirect = "<configuration>" + Entry + "</dependentAssembly></assemblyBinding></runtime></configuration>";

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own random folder.
        /// </summary>
        readonly string windir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string plainConfig, redirectedConfig;

        public RedirectBindingTests()
        {
            // Sets the variable for the whole process, so RedirectBinding finds the fake configs
            // through windir.
            Environment.SetEnvironmentVariable("windir", windir);
            plainConfig = Write("Framework/v2.0.50727/CONFIG", NoRuntime);
            redirectedConfig = Write("Framework64/v4.0.30319/Config", OldRedirect);
        }

        public void Dispose()
        {
            Directory.Delete(windir, true);
        }

        string Write(string folder, string xml)
        {
            // Gives windir/Microsoft.NET/<folder>/machine.config; an empty folder puts the file in
            // Microsoft.NET itself.
            string dir = Path.Combine(windir, "Microsoft.NET", folder);
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "machine.config");
            File.WriteAllText(file, xml);
            return file;
        }

        static XmlNodeList Redirects(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("a", Asm);
            // The prefix "a" is needed because assemblyBinding sets a default namespace;
            // unprefixed names there would match nothing.
            return doc.SelectNodes("configuration/runtime/a:assemblyBinding/a:dependentAssembly" +
                "[a:assemblyIdentity/@name='" + Name + "']/a:bindingRedirect", ns);
        }

        [Fact]
        public void InstallBacksUpEachConfigThenAddsOrOverwritesTheRedirect()
        {
            new RedirectBinding().Install(new Hashtable());

            // Backups keep the exact original text, including the config that had no runtime
            // section.
            Assert.Equal(NoRuntime, File.ReadAllText(plainConfig + ".del_bak"));
            Assert.Equal(OldRedirect, File.ReadAllText(redirectedConfig + ".del_bak"));
            foreach (string file in new[] { plainConfig, redirectedConfig })
            {
                XmlElement redirect = (XmlElement)Assert.Single(Redirects(file));
                Assert.Equal("0.0.0.1-1.0.6.9", redirect.GetAttribute("oldVersion"));
                Assert.Equal("1.0.7.0", redirect.GetAttribute("newVersion"));
            }
        }

        [Fact]
        public void RollbackAfterInstallRestoresEachConfigAndDeletesItsBackup()
        {
            IDictionary state = new Hashtable();
            RedirectBinding installer = new RedirectBinding();
            installer.Install(state);
            installer.Rollback(state);

            Assert.Equal(NoRuntime, File.ReadAllText(plainConfig));
            Assert.Equal(OldRedirect, File.ReadAllText(redirectedConfig));
            // Rollback also removes the backups, searched in every subfolder.
            Assert.Empty(Directory.GetFiles(windir, "*.del_bak", SearchOption.AllDirectories));
        }

        [Fact]
        public void RollbackAfterAFailedReinstallKeepsChangesMadeSinceTheEarlierInstall()
        {
            new RedirectBinding().Install(new Hashtable());
            // Change made between the two installs, which a rollback must not undo.
            File.WriteAllText(redirectedConfig, NoRuntime);
            // Files in Microsoft.NET itself are listed before those in its subfolders.
            Write("", NoRedirect);

            IDictionary state = new Hashtable();
            RedirectBinding installer = new RedirectBinding();
            // Throws<Exception> matches only that exact type, not subclasses.
            Assert.Throws<Exception>(() => installer.Install(state));
            installer.Rollback(state);

            // Expects the text written after the first install, not the OldRedirect saved in that
            // install's backup.
            Assert.Equal(NoRuntime, File.ReadAllText(redirectedConfig));
        }

        [Fact]
        public void InstallFailsOnAnEntryWithoutRedirectAndLeavesThatConfigUnchanged()
        {
            // Removes the constructor's configs so only the broken one is found.
            Directory.Delete(windir, true);
            string broken = Write("Framework/v2.0.50727/CONFIG", NoRedirect);

            Exception x = Assert.Throws<Exception>(() => new RedirectBinding().Install(new Hashtable()));

            Assert.Equal("Failed to update machine configuration.", x.Message);
            Assert.Equal(NoRedirect, File.ReadAllText(broken));
        }
    }
}
