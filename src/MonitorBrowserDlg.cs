/*
 * Specializes the sample browser dialog for monitor mode. Confirming the dialog hands the
 * browser's dataset to a monitor callback instead of closing with OK, and records that settings
 * were saved. The owner creates the dialog with a callback, shows it, and then reads
 * GetChangeStatus to learn whether parameters were handed over.
 */
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using Sherpa;
using Sherpa.BSTierInterface;
using System.Windows.Forms;
using Sherpa.SherpaBSTier;

namespace LorraRio.Data
{
    public class MonitorBrowserDlg : SampleBrowserDlg
    {
        /// <summary>
        /// Receives the browser dataset on confirmation. It may be null, in which case an OK result
        /// is left unchanged.
        /// </summary>
        IMonitorBrowser mIMonBrowser;
        /// <summary>
        /// Set to true once parameters have been passed to the monitor callback; nothing in this
        /// class resets it.
        /// </summary>
        bool mChangeStatus;

        private System.ComponentModel.Container components = null;

        public MonitorBrowserDlg()
        {
            this.InitializeComponent();
        }

        public MonitorBrowserDlg(BSTier bsTier, ISetupParams smplParam, IMonitorBrowser iMonBrowser) : base(bsTier, smplParam)
        {
            // The callback is stored before the monitor-mode setup, so it is already in place when
            // the dialog's own logic runs.
            mIMonBrowser = iMonBrowser;

            this.InitMonitorMode(null);
            this.RemoveWizardInstruct((int) BrowserWizardInstruct.BC_Records);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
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

        public bool GetChangeStatus()
        {
            return mChangeStatus;
        }


        protected override void InitDerivedBrowserParam( )
        {
            base.InitDerivedBrowserParam();

            // The save runs only for an OK result with a callback present. The result is then
            // forced to Cancel, so callers must use GetChangeStatus rather than the dialog result
            // to detect a save.
            if (DialogResult == DialogResult.OK && mIMonBrowser != null)
            {
                mIMonBrowser.MonitorSaveBrParams (DataSetRef);
                mChangeStatus = true;
                DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(768, 478);
            this.Name = "MonitorBrowserDlg";
            this.Text = "MonitorBrowserDlg";
        }
    }
}
