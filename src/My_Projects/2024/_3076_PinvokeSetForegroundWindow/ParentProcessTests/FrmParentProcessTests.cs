/*
 * xUnit tests that drive FrmParentProcess inside the test process. ShowForm sets the foreground
 * lock timeout to TIME_OUT, shows the form, and starts a timer that records and closes every other
 * open form. Buttons are pressed through PerformClick, and the child is found by reading the
 * private m_childProcessId field. WaitFor pumps messages until a condition holds or WAIT_MS
 * passes. The user's side is played through X11 calls that close the child's window or move the
 * input focus, and SIGSTOP freezes a child. Results are checked against button states, recorded
 * box captions, the newest error log and the system timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace ParentProcess.Tests
{
    public class FrmParentProcessTests
    {
        #region Consts
        private const UInt32 SPI_GETFOREGROUNDLOCKTIMEOUT = 0x00002000;
        private const UInt32 SPI_SETFOREGROUNDLOCKTIMEOUT = 0x00002001;
        /// <summary>
        /// A nonzero value put in place before each form is shown. The start test expects the form
        /// to have replaced it with 0, and the close test expects it back after closing.
        /// </summary>
        private const UInt32 TIME_OUT = 200000;
        private const string CHILD_CAPTION = "Child process";
        /// <summary>
        /// Upper bound in milliseconds both for WaitFor and for waiting on the child's exit.
        /// </summary>
        private const int WAIT_MS = 10000;
        private const int SIGSTOP = 19;
        #endregion

        #region member vars
        // The captions of the boxes that the form showed; each box is closed as soon as it opens.
        private readonly List<string> m_errorBoxes = new List<string>();
        #endregion

        #region DLL imports
        /// <summary>
        /// The set action passes the new timeout by value in pvParam through this overload. The get
        /// action receives it through the out overload below.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SystemParametersInfo(UInt32 uiAction, UInt32 uiParam, IntPtr pvParam, UInt32 fWinIni);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SystemParametersInfo(UInt32 uiAction, UInt32 uiParam, out UInt32 pvParam, UInt32 fWinIni);

        // The test plays the window manager that sends WM_DELETE_WINDOW when the user closes a window.
        [DllImport("libX11.so.6")]
        internal static extern IntPtr XOpenDisplay(IntPtr displayName);
        [DllImport("libX11.so.6")]
        internal static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")]
        internal static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")]
        internal static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11.so.6")]
        internal static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
        [DllImport("libX11.so.6")]
        internal static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")]
        internal static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr eventMask, long[] xEvent);
        [DllImport("libX11.so.6")]
        internal static extern int XFree(IntPtr data);
        [DllImport("libX11.so.6")]
        internal static extern int XGetInputFocus(IntPtr display, out IntPtr focus, out int revertTo);
        [DllImport("libX11.so.6")]
        internal static extern int XSetInputFocus(IntPtr display, IntPtr focus, int revertTo, IntPtr time);

        // A child that hangs: stopped, it doesn't end on the close request.
        [DllImport("libc")]
        internal static extern int kill(int pid, int sig);
        #endregion

        #region helpers
        /// <summary>
        /// Fails the test when the call fails, rather than returning an unset value.
        /// </summary>
        private static UInt32 ReadTimeOut()
        {
            Assert.True(SystemParametersInfo(SPI_GETFOREGROUNDLOCKTIMEOUT, 0, out UInt32 timeOut, 0));
            return timeOut;
        }

        /// <summary>
        /// The timeout is set before the form is constructed, so any change the form makes to it is
        /// observable. The 200 ms timer ticks through the message loop, so boxes are closed only
        /// while messages are pumped.
        /// </summary>
        private FrmParentProcess ShowForm()
        {
            Assert.True(SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT, 0, (IntPtr)TIME_OUT, 0));
            FrmParentProcess form = new FrmParentProcess();
            Timer boxCloser = new Timer { Interval = 200 };
            boxCloser.Tick += (sender, e) =>
            {
                // ToList copies the set first, because closing a form removes it from
                // Application.OpenForms during the loop.
                foreach (Form box in Application.OpenForms.OfType<Form>().Where(f => !(f is FrmParentProcess)).ToList())
                {
                    m_errorBoxes.Add(box.Text);
                    box.Close();
                }
            };
            boxCloser.Start();
            // Disposing the timer with the form stops it once the form is gone.
            form.FormClosed += (sender, e) => boxCloser.Dispose();
            form.Show();
            // Runs queued messages, such as those from showing the form, before the test goes on.
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Looks only at direct child controls and yields null for a name that is not found there.
        /// </summary>
        private static Control Find(Form form, string name) => form.Controls[name];

        private static void Click(Form form, string name) => ((Button)Find(form, name)).PerformClick();

        /// <summary>
        /// Pumps messages while polling, so the form's timers and posted messages keep running. The
        /// condition is checked once more after the loop. Example: a condition that turns true
        /// after 300 ms returns true, while one that never holds returns false after about 10000
        /// ms.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < WAIT_MS)
                Application.DoEvents();
            return condition();
        }

        private static Process ChildProcess(FrmParentProcess form)
        {
            // Reads the private field by reflection. GetProcessById throws if no process has that
            // id.
            int id = (int)typeof(FrmParentProcess).GetField("m_childProcessId", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            return Process.GetProcessById(id);
        }

        /// <summary>
        /// Scans only the root window's direct children for the first one named CHILD_CAPTION. It
        /// sends that window a WM_PROTOCOLS client message carrying WM_DELETE_WINDOW. It returns
        /// false if no such window exists yet, so WaitFor keeps retrying until the child's window
        /// appears.
        /// </summary>
        private static bool CloseChildWindowAsUser()
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            try
            {
                XQueryTree(display, XDefaultRootWindow(display), out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
                for (int i = 0; i < count; i++)
                {
                    // children points to count window ids, each IntPtr.Size bytes wide.
                    IntPtr window = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                    // A zero result means the window has no name, so it is skipped without freeing
                    // anything.
                    if (XFetchName(display, window, out IntPtr name) == 0)
                        continue;
                    bool isChild = Marshal.PtrToStringAnsi(name) == CHILD_CAPTION;
                    XFree(name);
                    if (!isChild)
                        continue;
                    // XClientMessageEvent as 64-bit longs: type, serial, send_event, display, window, message_type, format, data.l[5]
                    long[] xEvent = new long[24];
                    xEvent[0] = 33; // ClientMessage
                    xEvent[4] = (long)window;
                    xEvent[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false);
                    // Format 32 makes the receiver read data as longs, so data.l[0] at index 7
                    // carries the WM_DELETE_WINDOW atom. The window field at index 4 names the
                    // target.
                    xEvent[6] = 32;
                    xEvent[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
                    // With an empty event mask, the event goes to the client that created the
                    // window.
                    XSendEvent(display, window, false, IntPtr.Zero, xEvent);
                    // children is freed on both return paths, and the display is closed in
                    // finally.
                    XFree(children);
                    return true;
                }
                XFree(children);
                return false;
            }
            finally
            {
                XCloseDisplay(display);
            }
        }

        // Gives the input focus to the parent of the given window, where that isn't zero; returns the focus.
        private static IntPtr InputFocus(IntPtr childOfFocus)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            if (childOfFocus != IntPtr.Zero)
            {
                // Only the parent from XQueryTree is used, and the children list is freed at once.
                XQueryTree(display, childOfFocus, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
                XFree(children);
                XSetInputFocus(display, parent, 0, IntPtr.Zero);
            }
            // Called with zero, it only reads the focus, which the tests compare with form.Handle.
            XGetInputFocus(display, out IntPtr focus, out int revertTo);
            XCloseDisplay(display);
            return focus;
        }

        /// <summary>
        /// Reads the form assembly's own resources, so the comparison uses the same text the form
        /// shows or logs.
        /// </summary>
        private static string ResourceText(string name) =>
            new ResourceManager("ParentProcess.Properties.Resources", typeof(FrmParentProcess).Assembly).GetString(name);

        /// <summary>
        /// Null when the base directory has no matching log. Otherwise it is the text of the most
        /// recently written one.
        /// </summary>
        private static string NewestErrorLog() =>
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).GetFiles("*_Errors_*.log")
                .OrderBy(f => f.LastWriteTimeUtc).Select(f => File.ReadAllText(f.FullName)).LastOrDefault();
        #endregion

        /// <summary>
        /// ShowForm set TIME_OUT just before, so reading 0 shows that the form replaced it at
        /// start.
        /// </summary>
        [Fact]
        public void Start_OpensDialogAndZeroesForegroundLockTimeout()
        {
            FrmParentProcess form = ShowForm();
            try
            {
                Assert.True(Find(form, "btnRunChildProcess").Enabled);
                Assert.False(Find(form, "btnStopChildProcess").Enabled);
                Assert.True(Find(form, "btnClose").Enabled);
                Assert.True(((CheckBox)Find(form, "chkUseSwitch")).Checked);
                Assert.Equal(0u, ReadTimeOut());
            }
            finally
            {
                form.Close();
            }
        }

        /// <summary>
        /// m_errorBoxes must stay empty, because starting the child opens no box.
        /// </summary>
        [Fact]
        public void Run_StartsChildAndSwapsButtons()
        {
            FrmParentProcess form = ShowForm();
            try
            {
                Click(form, "btnRunChildProcess");
                Assert.False(ChildProcess(form).HasExited);
                Assert.False(Find(form, "btnRunChildProcess").Enabled);
                Assert.True(Find(form, "btnStopChildProcess").Enabled);
                Assert.Empty(m_errorBoxes);
            }
            finally
            {
                form.Close();
            }
        }

        /// <summary>
        /// HasExited is checked without waiting, so the child must have ended before the stop click
        /// returns.
        /// </summary>
        [Fact]
        public void Stop_EndsChild()
        {
            FrmParentProcess form = ShowForm();
            try
            {
                Click(form, "btnRunChildProcess");
                Process child = ChildProcess(form);
                Click(form, "btnStopChildProcess");
                Assert.True(child.HasExited);
                Assert.True(Find(form, "btnRunChildProcess").Enabled);
                Assert.False(Find(form, "btnStopChildProcess").Enabled);
            }
            finally
            {
                form.Close();
            }
        }

        /// <summary>
        /// With the switch off, only the stop button acts. SIGSTOP freezes the child so it cannot
        /// answer the close request, yet the test expects it to be gone within WAIT_MS.
        /// </summary>
        [Fact]
        public void Stop_KillsChildThatDoesNotEnd()
        {
            FrmParentProcess form = ShowForm();
            try
            {
                ((CheckBox)Find(form, "chkUseSwitch")).Checked = false;
                Click(form, "btnRunChildProcess");
                Process child = ChildProcess(form);
                Assert.Equal(0, kill(child.Id, SIGSTOP));
                Click(form, "btnStopChildProcess");
                Assert.True(child.WaitForExit(WAIT_MS));
                Assert.True(Find(form, "btnRunChildProcess").Enabled);
            }
            finally
            {
                form.Close();
            }
        }

        /// <summary>
        /// The child is killed from outside before Stop. The form must still re-enable Run and show
        /// no box.
        /// </summary>
        [Fact]
        public void Stop_ChildThatHasEnded_EnablesRun()
        {
            FrmParentProcess form = ShowForm();
            try
            {
                ((CheckBox)Find(form, "chkUseSwitch")).Checked = false;
                Click(form, "btnRunChildProcess");
                Process child = ChildProcess(form);
                child.Kill();
                Assert.True(child.WaitForExit(WAIT_MS));
                Click(form, "btnStopChildProcess");
                Assert.True(Find(form, "btnRunChildProcess").Enabled);
                Assert.Empty(m_errorBoxes);
            }
            finally
            {
                form.Close();
            }
        }

        /// <summary>
        /// The user-side close reaches the child's OnFormClosing, which asks the parent to stop it.
        /// The test expects the parent to re-enable Run and the child to exit with no box shown.
        /// </summary>
        [Fact]
        public void ChildClosedByUser_AsksParentToStopIt()
        {
            FrmParentProcess form = ShowForm();
            try
            {
                Click(form, "btnRunChildProcess");
                Process child = ChildProcess(form);
                Assert.True(WaitFor(CloseChildWindowAsUser));
                Assert.True(WaitFor(() => Find(form, "btnRunChildProcess").Enabled));
                Assert.True(child.WaitForExit(WAIT_MS));
                Assert.Empty(m_errorBoxes);
            }
            finally
            {
                form.Close();
            }
        }

        /// <summary>
        /// The child executable is renamed away and put back in finally, even when an assertion
        /// fails.
        /// </summary>
        [Fact]
        public void Run_WithoutChildProgram_ReportsFileNotFound()
        {
            string childFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChildProcess.exe");
            File.Move(childFile, childFile + ".away");
            FrmParentProcess form = ShowForm();
            try
            {
                Click(form, "btnRunChildProcess");
                Assert.Equal(ResourceText("ERR_CAPTION"), Assert.Single(m_errorBoxes));
                // The log must start with a header naming 'ParentProcess', followed by a
                // timestamped entry whose exception is a FileNotFoundException naming
                // ChildProcess.exe.
                Assert.Matches(@"^\W*\*\*\* \d\d-\d\d-\d{4}T\d\d-\d\d-\d\d .+ 'ParentProcess' .+:\r?\n--- \d\d-\d\d-\d{4}T\d\d-\d\d-\d\d:\r?\nSystem\.IO\.FileNotFoundException: .*ChildProcess\.exe",
                    NewestErrorLog());
                Assert.True(Find(form, "btnRunChildProcess").Enabled);
            }
            finally
            {
                form.Close();
                File.Move(childFile + ".away", childFile);
            }
        }

        /// <summary>
        /// Focus moves to the parent's window, so the first tick logs the failed AttachThreadInput
        /// and still brings the form forward. A later tick finds no child window, shows a box,
        /// stops the child and re-enables Run.
        /// </summary>
        [Fact]
        public void Switch_FirstTickBringsParentToForegroundAndSecondStopsChildWithoutWindow()
        {
            FrmParentProcess form = ShowForm();
            try
            {
                Click(form, "btnRunChildProcess");
                Process child = ChildProcess(form);
                // The parent's top-level window: the foreground thread is the parent's own, so AttachThreadInput fails.
                InputFocus(form.Handle);
                // Focus was put on the X parent of form.Handle, so it equals form.Handle again
                // only once the form brings itself to the front.
                Assert.True(WaitFor(() => InputFocus(IntPtr.Zero) == form.Handle));
                Assert.Matches(@"--- .+:\r?\nError code: 22 \(0x00000016\)\r?\nError message: \w.*\r?\nContext: AttachThreadInput\(foregroundWindowThreadId, parentThreadId, true\)",
                    NewestErrorLog());
                Assert.True(WaitFor(() => m_errorBoxes.Count > 0 && Find(form, "btnRunChildProcess").Enabled));
                Assert.True(child.HasExited);
                Assert.Contains(ResourceText("ERR_MSG_NOT_FOUND_CHILD_WINDOW"), NewestErrorLog());
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void Switch_Unchecked_TicksChangeNothing()
        {
            FrmParentProcess form = ShowForm();
            try
            {
                Click(form, "btnRunChildProcess");
                Process child = ChildProcess(form);
                ((CheckBox)Find(form, "chkUseSwitch")).Checked = false;
                // False means none of the three events happened during the whole WAIT_MS, so this
                // test takes about ten seconds.
                Assert.False(WaitFor(() => InputFocus(IntPtr.Zero) == form.Handle || m_errorBoxes.Count > 0 || child.HasExited));
                Assert.True(Find(form, "btnStopChildProcess").Enabled);
            }
            finally
            {
                form.Close();
            }
        }

        /// <summary>
        /// No finally is needed, because the test closes the form itself and expects it disposed.
        /// The child must have ended and the timeout must be back at TIME_OUT.
        /// </summary>
        [Fact]
        public void Close_StopsChildAndRestoresForegroundLockTimeout()
        {
            FrmParentProcess form = ShowForm();
            Click(form, "btnRunChildProcess");
            Process child = ChildProcess(form);
            Click(form, "btnClose");
            Application.DoEvents();
            Assert.True(form.IsDisposed);
            Assert.True(child.HasExited);
            Assert.Equal(TIME_OUT, ReadTimeOut());
        }
    }
}
