/*
 * Install runs the base installer and then edits every machine.config found anywhere under
 * %windir%\Microsoft.NET (or C:\windows\Microsoft.NET when windir is unset). For each file it
 * first copies it to machine.config.del_bak and then adds a bindingRedirect from
 * ComponentOldVersion to ComponentNewVersion, or overwrites the versions of one that already
 * exists for the component. Rollback searches the same tree for those backups and copies each one
 * back over its machine.config. A failed backup throws and ends the loop, so configs processed
 * earlier are already edited and have backups that Rollback can restore.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Xml;

namespace SelreRix.SSIS.SourceAdapters.Setup
{
	/// <summary>
	/// Installer that redirects older versions of the component to the current one in machine.config.
	/// </summary>
	[System.ComponentModel.RunInstaller(true)]
    public class RedirectBinding : System.Configuration.Install.Installer
    {
        /// <summary>
        /// These values are passed to UpdateConfigBindingRedirect; ComponentName must equal the
        /// assemblyIdentity name attribute, because an existing redirect is found by name alone.
        /// </summary>
        const string ComponentName = "SelreRix.SSIS.SourceAdapters.DelimitedFileSource2008";
        const string ComponentPublicKey = "103567041829a1c2";
        const string ComponentCulture = "Neutral";
        const string ComponentOldVersion = "0.0.0.1-1.0.6.9";
        const string ComponentNewVersion = "1.0.7.0";

        /// <summary> 
        /// Required designer variable.
        /// </summary>
		private System.ComponentModel.IContainer components=null;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
		public RedirectBinding():base()
		{			
			InitializeComponent();
		}

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // The base install runs first; the machine.config edits that follow throw if a backup
            // or XML update fails.
            base.Install(stateSaver);
            this.UpdateAllMachineConfigs();
        }

        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState);

            // Same root folder and fallback as UpdateAllMachineConfigs, so the recursive search
            // reaches the backups it wrote in every framework subfolder.
            string frameworkPath = Path.Combine(System.Environment.
                GetEnvironmentVariable("windir") ?? @"C:\windows", "Microsoft.NET");
            string[] backupFiles = System.IO.Directory.GetFiles(frameworkPath, "machine.config.del_bak",
                System.IO.SearchOption.AllDirectories);
            foreach (string backupFile in backupFiles)
            {
                try 
                {
                    // The backup is deleted only after the copy succeeds; if either step throws,
                    // the empty catch leaves that file as it is and the remaining backups are
                    // still restored.
                    File.Copy(backupFile, Path.Combine(Path.GetDirectoryName(backupFile), "machine.config"), true);
                    File.Delete(backupFile);
                }
                catch 
                {
                }
            }
        }


        private void UpdateAllMachineConfigs()
        {
            string frameworkPath = Path.Combine(System.Environment.
                GetEnvironmentVariable("windir") ?? @"C:\windows", "Microsoft.NET");
            string[] machineConfigs = System.IO.Directory.GetFiles(frameworkPath, "machine.config",
                System.IO.SearchOption.AllDirectories);
            // Backups left by an earlier install are deleted first, so Rollback restores only the
            // files that this install backs up.
            foreach (string oldBackup in System.IO.Directory.GetFiles(frameworkPath, "machine.config.del_bak",
                System.IO.SearchOption.AllDirectories))
            {
                File.Delete(oldBackup);
            }
            foreach (string configFile in machineConfigs)
            {
                //try to make a backup first
                try
                {
                    // The ".del_bak" suffix must match the pattern Rollback searches for.
                    File.Copy(configFile, configFile + ".del_bak", true);
                }
                catch (Exception) 
                {
                    // Throwing here stops before this file is edited, but configs earlier in the
                    // array are already changed.
                    throw new Exception("Possible permissions error? Failed to create backup of: " + configFile);
                }

                //now perform the actual binding redirect
                UpdateConfigBindingRedirect(configFile, ComponentName, ComponentPublicKey,
                    ComponentCulture, ComponentOldVersion, ComponentNewVersion);

            }//end foreach
        }

        /// <summary>
        /// Add a strong name binding redirect to the machine.config file of the framework.
        /// An existing redirect for the assembly has its versions overwritten.
        /// </summary>       
        private static void UpdateConfigBindingRedirect(string configFile, string name,
            string publicKey, string culture, string oldVersion, string newVersion)
        {
            // Load sits outside the try, so an unreadable or malformed file throws its own
            // exception rather than the generic message below.
            XmlDocument doc = new XmlDocument();
            doc.Load(configFile);
            try
            {
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(doc.NameTable);
                // The prefix is required because assemblyBinding and its children are in the
                // asm.v1 namespace, while configuration and runtime are unqualified and are
                // queried without it.
                namespaceManager.AddNamespace("urn", "urn:schemas-microsoft-com:asm.v1");
                XmlNode configNode = doc.SelectSingleNode("configuration");
                XmlNode runtimeNode = doc.SelectSingleNode("configuration/runtime");
                if (runtimeNode == null)
                {
                    // runtimeNode is not reassigned; the later lookups query the document again
                    // and find the new element.
                    configNode.AppendChild(doc.CreateElement("runtime"));
                }
                XmlNode assemblyBindingNode = doc.SelectSingleNode("configuration/runtime/urn:assemblyBinding",
                    namespaceManager);
                if (assemblyBindingNode == null)
                {
                    // Creating the element in the asm.v1 namespace lets the prefixed XPath further
                    // down find it.
                    configNode.SelectSingleNode("runtime").AppendChild(doc.CreateElement("", "assemblyBinding",
                        "urn:schemas-microsoft-com:asm.v1"));
                }
                // The name is placed inside double quotes in the XPath, and the match ignores
                // publicKeyToken and culture.
                XmlNode assemblyIdentityNode = doc.SelectSingleNode("configuration/runtime/urn:assemblyBinding" +
                    "/urn:dependentAssembly/urn:assemblyIdentity[@name=\"" + name + "\"]", namespaceManager);
                if (assemblyIdentityNode == null)
                {
                    // Queried again because assemblyBindingNode is still null when the element was
                    // created just above.
                    assemblyBindingNode = doc.SelectSingleNode("configuration/runtime/urn:assemblyBinding",
                        namespaceManager);
                    XmlNode newDependentAssemblyNode = doc.CreateElement("", "dependentAssembly",
                        "urn:schemas-microsoft-com:asm.v1");
                    XmlElement newAssemblyIdentity = doc.CreateElement("", "assemblyIdentity",
                        "urn:schemas-microsoft-com:asm.v1");
                    newAssemblyIdentity.SetAttribute("name", name);
                    newAssemblyIdentity.SetAttribute("publicKeyToken", publicKey);
                    newAssemblyIdentity.SetAttribute("culture", culture);
                    XmlElement newBindingNode = doc.CreateElement("", "bindingRedirect", "urn:schemas-microsoft-com:asm.v1");
                    newBindingNode.SetAttribute("oldVersion", oldVersion);
                    newBindingNode.SetAttribute("newVersion", newVersion);
                    newDependentAssemblyNode.AppendChild(newAssemblyIdentity);
                    newDependentAssemblyNode.AppendChild(newBindingNode);
                    assemblyBindingNode.AppendChild(newDependentAssemblyNode);
                }
                else
                {
                    // The bindingRedirect is looked up as a sibling under the same
                    // dependentAssembly; only its two version attributes change and the identity
                    // attributes are left as they are.
                    XmlNode bindingNode = assemblyIdentityNode.ParentNode.SelectSingleNode("urn:bindingRedirect", namespaceManager);
                    bindingNode.Attributes["oldVersion"].Value = oldVersion;
                    bindingNode.Attributes["newVersion"].Value = newVersion;
                }
                // The file is written only after every edit has succeeded, so an earlier failure
                // leaves it unchanged on disk.
                doc.Save(configFile);
            }
            catch
            {
                // Any failure inside the try, including Save, is replaced by this message and the
                // original exception detail is dropped.
                throw new Exception("Failed to update machine configuration.");
            }
        }
    }
}
