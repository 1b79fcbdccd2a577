/*
 * A borderless, zero-size form, minimized by its designer settings, that stores the ModeControl
 * passed in. Its load, closing and power-mode handlers contain no actions.
 */
namespace ymc
{
    using System;
    using System.Windows.Forms;

    partial class HiddenForm : Form
    {
        ModeControl m_modeControl = null;
		
        public HiddenForm(ModeControl modeControl)
        {
            m_modeControl = modeControl;
            InitializeComponent();
        }

        private void HiddenForm_Load(object sender, EventArgs e)
        {
           
        }

        private void HiddenForm_FormClosing(object sender, FormClosingEventArgs e)
        {
           
        }

        /// <summary>
        /// Resume, Suspend and every other mode all reach break, so this handler has no effect.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    break;
                case Microsoft.Win32.PowerModes.Suspend:
                    break;
                default:
                    break;
            }
        }
    }
}
