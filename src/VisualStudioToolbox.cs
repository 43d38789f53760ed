/*
 * Install removes the "DFS 2008" item from the Visual Studio toolbox tab named "data flow sources"
 * by starting a Visual Studio automation (DTE) instance through COM. If the removal throws, a
 * Yes/No message box asks whether to continue. Choosing No rethrows the error and fails the
 * install, and choosing Yes ignores it. RemoveFromToolbox returns false when the ProgID is not
 * registered or the item is not found, and Install ignores that result.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using EnvDTE;
using EnvDTE80;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelreRix.SSIS.SourceAdapters.Setup
{
    /// <summary>
	/// Installer that removes the old component entry from the Visual Studio toolbox.
	/// </summary>
	[System.ComponentModel.RunInstaller(true)]
    public class VisualStudioToolbox : System.Configuration.Install.Installer
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
		private System.ComponentModel.IContainer components=null;

        public VisualStudioToolbox()
            : base()
		{			
			InitializeComponent();
		}

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            try
            {
                this.RemoveFromToolbox();
            }
            catch (Exception x)
            {
                if (System.Windows.Forms.MessageBox.Show("Failed to remove component from Visual Studio - ignore and continue?",
                    "Toolbox error", MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    // Reached only when the user chooses No, so the installation fails with the
                    // original exception.
                    throw x;
                }
            }
        } 

        bool RemoveFromToolbox()
        {
            // GetTypeFromProgID returns null when this ProgID is not registered, so the method
            // returns false without raising an error.
            Type dteType = System.Type.GetTypeFromProgID(@"VisualStudio.DTE.9.0");
            if (dteType != null)
            {
                // Creating the instance starts a separate Visual Studio process; every exit path
                // below quits it and releases the COM reference.
                DTE2 dte2 = (DTE2)Activator.CreateInstance(dteType);
                try
                {
                    ToolBox toolBox = (ToolBox)dte2.Windows.Item(EnvDTE.Constants.vsWindowKindToolbox).Object;
                    foreach (ToolBoxTab2 tab in toolBox.ToolBoxTabs)
                    {
                        // The tab name is compared case-insensitively by lowering it, but the item
                        // name must match exactly.
                        if (tab.Name.ToLower() == "data flow sources")
                        {
                            tab.Activate();
                            foreach (ToolBoxItem2 item in tab.ToolBoxItems)
                            {
                                if (item.Name == "DFS 2008")
                                {
                                    // Only the first matching item is deleted before the method
                                    // returns true.
                                    item.Delete();
                                    dte2.Quit();
                                    Marshal.ReleaseComObject(dte2);
                                    return true;
                                }
                            }
                        }
                    }
                    // No tab and item matched, so the instance is shut down and the method reports
                    // false.
                    dte2.Quit();
                    Marshal.ReleaseComObject(dte2);
                    return false;
                }
                catch
                {
                    // A failing COM call also quits and releases the instance before it is rethrown.
                    dte2.Quit();
                    Marshal.ReleaseComObject(dte2);
                    throw;
                }
            }
            else
                return false;
        }
 
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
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
	}
}
