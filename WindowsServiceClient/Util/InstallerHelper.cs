/*
 * Installer class found by installation tools through RunInstaller(true). After the base commit it
 * makes sure the machine token exists.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

namespace WindowsServiceClient.Util
{
    [RunInstaller(true)]
    public class InstallerHelper : Installer
    {
        private IContainer components;

        public InstallerHelper()
        {
            InitializeComponent();
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            // Called after base.Commit, so the token is written only once installation has
            // committed; an existing token is kept.
            Program.GerarGuidToken();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
