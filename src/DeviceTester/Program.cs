using System;
using System.Windows.Forms;

namespace DeviceTester
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(params string[] param)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only the first command-line argument is used; any further arguments are ignored and
            // no argument passes null to the form.
            if (param.Length > 0)
            {
                Application.Run(new DeviceTesterForm(param[0]));
            }
            else
            {
                Application.Run(new DeviceTesterForm(null));
            }
        }
    }
}
