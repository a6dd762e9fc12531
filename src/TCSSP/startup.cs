using System;

using System.Windows.Forms;
using TCSSP.Properties;

namespace TCSSP
{
    /// <summary>
    /// Entry point; the single-threaded apartment is required by Windows Forms.
    /// </summary>
    public class startup
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Create the initial window and run it so that it can handle
            // user and windows messages
            Application.Run(new frmMain());
        }
    }
}
