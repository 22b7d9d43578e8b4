using System;
using System.Windows.Forms;

namespace ChildProcess
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application. The first argument is the parent's window handle.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            IntPtr hParentWindow = args.Length > 0 ? new IntPtr(Int64.Parse(args[0])) : IntPtr.Zero;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmChildProcess(hParentWindow));
        }
    }
}
