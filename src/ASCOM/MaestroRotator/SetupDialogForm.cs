/*
 * Shows a fixed notice, the driver version string passed to the constructor, an OK button that
 * closes the form, and an ASCOM logo that opens the ASCOM standards website in the default
 * browser.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace ASCOM.MaestroRotator
{
    [ComVisible( false )]					// Form not registered for COM!
    public partial class SetupDialogForm : Form
    {
        public SetupDialogForm( string driver_version )
        {
            InitializeComponent();
            labelDriverVersion.Text = "Driver version: " + driver_version;
        }

        private void cmdOK_Click( object sender, EventArgs e ) // OK button event handler
        {
            Close();
        }

        private void BrowseToAscom( object sender, EventArgs e ) // Click on ASCOM logo event handler
        {
            try
            {
                System.Diagnostics.Process.Start( "http://ascom-standards.org/" );
            }
            catch( System.ComponentModel.Win32Exception noBrowser )
            {
                // Only this one Win32 error code is reported; any other Win32Exception is ignored,
                // while other exception types show their message.
                if( noBrowser.ErrorCode == -2147467259 )
                    MessageBox.Show( noBrowser.Message );
            }
            catch( System.Exception other )
            {
                MessageBox.Show( other.Message );
            }
        }
    }
}
