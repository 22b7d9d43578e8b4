/*
 * Starts ChildProcess.exe from the application folder, passing the parent window handle as its
 * only argument. It holds the resulting Process object until it is stopped. Stopping first asks
 * the child to close its main window, then kills it if it has not exited within 5 seconds. The
 * properties report the process id, main window and that window's thread, and return zero while no
 * child is held.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace ParentProcess
{
    public class RunnerChildProcess
    {
        #region consts
        private const string CHILD_PROCESS_FILE = "ChildProcess.exe";
        #endregion

        #region member vars
        private Process m_childProcess = null;
        #endregion

        #region DLL imports
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern UInt32 GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);

        #endregion

        #region properties
        /// <summary>
        /// True while a Process object is held, even if the process has already exited on its own.
        /// </summary>
        public bool ExistChildProcess => m_childProcess != null;

        public IntPtr ChildWindow
        {
            get
            {
                if (m_childProcess == null)
                    return IntPtr.Zero;
                // MainWindowHandle is zero while the child has no visible main window, for example
                // just after start.
                return m_childProcess.MainWindowHandle;
            }
        }
        public int ChildProcessId
        {
            get
            {
                if (m_childProcess == null)
                    return 0;
                return m_childProcess.Id;
            }
        }

        public UInt32 ChildThreadId
        {
            get
            {
                if (m_childProcess == null || ChildWindow.Equals(IntPtr.Zero))
                    return 0;
                // Gets the id of the thread that owns the child's main window.
                return GetWindowThreadProcessId(ChildWindow, IntPtr.Zero);
            }
        }
        #endregion

        /// <summary>
        /// The finalizer also stops the child, so a child left running is closed or killed when
        /// this object is collected.
        /// </summary>
        ~RunnerChildProcess()
        {
            StopChildProcess();
        }

        public void StopChildProcess()
        {
            if (m_childProcess == null)
            { // not opened
                return;
            }
            try
            {
                m_childProcess.CloseMainWindow();
                // Waits up to 5000 ms after the close request. If the child has not exited by
                // then, the object is kept so that the finally block kills it.
                if (m_childProcess.WaitForExit(5000))
                { // else killed in finally
                    m_childProcess.Dispose();
                    m_childProcess = null; // deffered dispose
                }
            }
            catch
            {
            }
            finally
            {
                if (m_childProcess != null)
                { // deffered dispose
                    if (!m_childProcess.HasExited) // ended on its own
                        m_childProcess.Kill();
                    m_childProcess = null;
                }
            }
        }
        /// <summary>
        /// Throws FileNotFoundException when the executable is missing. It starts a process only
        /// when none is held, so repeated calls do not start a second child.
        /// </summary>
        public void RunChildProcess(IntPtr parentHandle)
        {
            string childProcessFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CHILD_PROCESS_FILE);
            if (!File.Exists(childProcessFileName))
                throw new FileNotFoundException(childProcessFileName);
            if (m_childProcess == null)
            {
                m_childProcess = new Process();
                if (m_childProcess == null)
                    throw new NullReferenceException("new Process()");
                // IntPtr.ToString gives the handle in decimal, which becomes the child's command
                // line.
                m_childProcess.StartInfo.Arguments = parentHandle.ToString();
                m_childProcess.StartInfo.FileName = childProcessFileName;
                m_childProcess.Start();
            }
        }
    }
}
