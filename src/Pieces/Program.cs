using System;
using System.Windows.Forms;

namespace Pieces
{
    static class Program
    {
        /// <summary>
        /// The process exit code is the run's _ReturnCode: 0 on success, -1 otherwise.
        /// </summary>
        [STAThread]
        static int Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            FormMain form = new FormMain();
            Application.Run(form);
            return form._ReturnCode;
        }
    }
}
