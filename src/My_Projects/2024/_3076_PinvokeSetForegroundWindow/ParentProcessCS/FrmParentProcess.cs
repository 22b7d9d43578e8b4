/*
 * Runs a helper executable as a child process and, on each tick of a 5-second timer, alternately
 * brings this form and the child's main window to the foreground. The constructor reads the system
 * foreground lock timeout and sets it to zero when it is nonzero, and OnClosing writes the saved
 * value back. Clicks, the timer and a custom window message all go through RunnerChildProcess to
 * start or stop the child. Win32 failures are turned into text by GetWin32ErrorMsg and written to
 * a log file that is created on the first error. The form also shows the error when no further
 * messages can interrupt the user.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ParentProcess
{
    public class FrmParentProcess : Form
    {
        #region Consts
        private const UInt32 FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
        private const UInt32 FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
        private const UInt32 FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
        private const UInt32 SPI_GETFOREGROUNDLOCKTIMEOUT = 0x00002000;
        private const UInt32 SPI_SETFOREGROUNDLOCKTIMEOUT = 0x00002001;
        private const UInt32 SPIF_SENDCHANGE = 0x00000002;
        private const UInt32 WM_USER = 0x00000400;

        // NOTE: Do not change the format. Used in file name.
        private const string FILE_DATE_TIME_FORMAT = "MM-dd-yyyyTHH-mm-ss";

        // NOTE: Can be changed, but the fiels format: {0}_{1}_{2}.log. FILE_DATE_TIME_FORMAT
        private const string LOG_FILE_FORMAT = "{0}_{1}_{2}.log";
        #endregion

        #region member vars
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnRunChildProcess;
        private System.Windows.Forms.Button btnStopChildProcess;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.CheckBox chkUseSwitch;
        private System.Windows.Forms.Timer FrmTimer;

        /// <summary>
        /// Owns the single child process. It is created once in the constructor and is never null
        /// afterwards, so the handlers use it without checks.
        /// </summary>
        private RunnerChildProcess m_runnerChildProcess = null;

        /// <summary>
        /// Id saved right after a successful start. When the child has no main window, the timer
        /// uses it to kill the process by id.
        /// </summary>
        int m_childProcessId = 0;

        /// <summary>
        /// Flipped on every timer tick that reaches the activation step. Its new value picks
        /// whether this form or the child window is brought forward.
        /// </summary>
        private bool m_isParentWindowActivated = false;

        private LogFile m_logFile = null;
        /// <summary>
        /// Foreground lock timeout read at startup. It stays 0 when the read fails, and then
        /// neither the change nor the restore on close is done.
        /// </summary>
        private UInt32 m_dwOldTimeOut = 0;

        private string ERROR_FORMAT = Properties.Resources.ERROR_FORMAT;
        private string ERR_MSG_CODE_FORMAT = Properties.Resources.ERR_MSG_CODE_FORMAT;
        private string ERR_MSG_FORMAT = Properties.Resources.ERR_MSG_FORMAT;
        private string ERR_MSG_CONTEXT = Properties.Resources.ERR_MSG_CONTEXT + " ";
        private string ERR_CAPTION = Properties.Resources.ERR_CAPTION;

        /// <summary>
        /// Unmanaged 4-byte buffer that receives the timeout from SystemParametersInfo. It is
        /// allocated in the constructor and freed in the finally block of OnClosing.
        /// </summary>
        IntPtr m_ptrOldTimeOut = IntPtr.Zero;

        /// <summary>
        /// Set on the first activation. Until then, error boxes get no owner window because the
        /// form is not shown yet.
        /// </summary>
        private bool m_IsActivated = false;
        /// <summary>
        /// Reentrancy guard. MessageBox and Application.DoEvents pump messages, so another timer
        /// tick can run while a report is still on screen.
        /// </summary>
        private bool m_IsShowMsg = false;
        #endregion

        #region DLL imports
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern UInt32 GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool AllowSetForegroundWindow(UInt32 dwProcessId);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool AttachThreadInput(int idAttach, int idAttachTo, bool fAttach);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SystemParametersInfo(UInt32 uiAction, UInt32 uiParam, IntPtr pvParam, UInt32 fWinIni);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int FormatMessage(UInt32 dwFormatFlags, IntPtr lpSource, UInt32 dwMessageId,
                                UInt32 dwLanguageId, out IntPtr MsgBuffer, UInt32 nSize, IntPtr Arguments);
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmParentProcess));
            this.btnRunChildProcess = new System.Windows.Forms.Button();
            this.btnStopChildProcess = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.chkUseSwitch = new System.Windows.Forms.CheckBox();
            this.FrmTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // btnRunChildProcess
            // 
            resources.ApplyResources(this.btnRunChildProcess, "btnRunChildProcess");
            this.btnRunChildProcess.Name = "btnRunChildProcess";
            this.btnRunChildProcess.UseVisualStyleBackColor = true;
            this.btnRunChildProcess.Click += new System.EventHandler(this.btnRunChildProcess_Click);
            // 
            // btnStopChildProcess
            // 
            resources.ApplyResources(this.btnStopChildProcess, "btnStopChildProcess");
            this.btnStopChildProcess.Name = "btnStopChildProcess";
            this.btnStopChildProcess.UseVisualStyleBackColor = true;
            this.btnStopChildProcess.Click += new System.EventHandler(this.btnStopChildProcess_Click);
            // 
            // btnClose
            // 
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.Name = "btnClose";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // chkUseSwitch
            // 
            resources.ApplyResources(this.chkUseSwitch, "chkUseSwitch");
            this.chkUseSwitch.Checked = true;
            this.chkUseSwitch.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkUseSwitch.Name = "chkUseSwitch";
            this.chkUseSwitch.UseVisualStyleBackColor = true;
            this.chkUseSwitch.CheckedChanged += new System.EventHandler(this.chkUseSwitch_CheckedChanged);
            // 
            // FrmTimer
            // 
            this.FrmTimer.Interval = 5000;
            this.FrmTimer.Tick += new System.EventHandler(this.FrmTimer_Tick);
            // 
            // FrmParentProcess
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.chkUseSwitch);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnStopChildProcess);
            this.Controls.Add(this.btnRunChildProcess);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "FrmParentProcess";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region ctors
        public FrmParentProcess()
        {
            String strErrMsg = String.Empty;

            InitializeComponent(); // by default include from Form

            m_runnerChildProcess = new RunnerChildProcess();

            // The GET action writes a UInt32 through the pointer, so the buffer is sized from
            // m_dwOldTimeOut (4 bytes) and then unboxed into it.
            m_ptrOldTimeOut = Marshal.AllocHGlobal(Marshal.SizeOf(m_dwOldTimeOut));
            if (!SystemParametersInfo(SPI_GETFOREGROUNDLOCKTIMEOUT, 0, m_ptrOldTimeOut, 0))
            {
                strErrMsg = GetWin32ErrorMsg((UInt32)Marshal.GetLastWin32Error(), "SystemParametersInfo(SPI_GETFOREGROUNDLOCKTIMEOUT,...)");
                WriteToLog(strErrMsg);
                ShowErrorMsg(strErrMsg);
            }
            else
            {
                m_dwOldTimeOut = Convert.ToUInt32(Marshal.PtrToStructure(m_ptrOldTimeOut, typeof(UInt32)));
            }
            if (m_dwOldTimeOut != 0)
            {
                // With the SET action, the new timeout is passed as the pvParam value itself, so
                // IntPtr.Zero sets it to 0. SPIF_SENDCHANGE broadcasts the change to other
                // windows.
                if (!SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT, 0, IntPtr.Zero, SPIF_SENDCHANGE))
                {
                    strErrMsg = GetWin32ErrorMsg((UInt32)Marshal.GetLastWin32Error(), "SystemParametersInfo(..., 0, ...)");
                    WriteToLog(strErrMsg);
                    ShowErrorMsg(strErrMsg);
                }
            }

            // Enables Run and disables Stop, because no child has been started yet.
            RefreshControls();

            btnClose.Select();

            // If not FrmTimer.Start() SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT) not work.
            if (chkUseSwitch.Checked && !FrmTimer.Enabled)
                FrmTimer.Start();
        }
        #endregion

        #region Overrides
        protected override void WndProc(ref Message m)
        {
            // WM_USER + 10 (0x40A) is handled here and not passed to the base procedure. Any
            // sender of that message stops the child.
            if (m.Msg == WM_USER + 10)
            {
                if (m_runnerChildProcess != null)
                {
                    StopProcess();

                }
            }
            else
            {
                base.WndProc(ref m);
            }
        }
        #endregion
        /// <summary>
        /// https://support.microsoft.com/en-us/help/149812/how-to-use-the-formatmessage()-api-function
        /// </summary>
        private string GetWin32ErrorMsg(UInt32 errorCode, string context = "")
        {
            String strSystemMessage = String.Empty;
            if (errorCode == 0)
                return strSystemMessage;
            // ALLOCATE_BUFFER makes FormatMessage allocate the text and return its address in
            // lpBuffer. IGNORE_INSERTS leaves %1-style placeholders in system messages unexpanded.
            UInt32 dwMessageFlags = (FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM |
                FORMAT_MESSAGE_IGNORE_INSERTS);
            IntPtr lpBuffer = IntPtr.Zero;
            // CharSet.Auto maps to the wide FormatMessageW on Windows, which is why the buffer is
            // read with PtrToStringUni below.
            int nCharsWritten = FormatMessage(dwMessageFlags, IntPtr.Zero, errorCode, 0, out lpBuffer, 0, IntPtr.Zero);
            if (nCharsWritten == 0) // FormatMessage() failed
            {
                if (String.IsNullOrEmpty(context))
                    strSystemMessage = String.Format(ERROR_FORMAT, errorCode, errorCode);
                else
                    strSystemMessage = String.Format(ERROR_FORMAT, errorCode, errorCode) + Environment.NewLine +
                        ERR_MSG_CONTEXT + context;
            }
            else
            {
                if (!String.IsNullOrEmpty(context))
                {
                    // TrimEnd strips the trailing line break that system messages end with, before
                    // the text is put into the resource format.
                    strSystemMessage = (String.Format(ERR_MSG_CODE_FORMAT, errorCode, errorCode) + Environment.NewLine) +
                        String.Format(ERR_MSG_FORMAT, Marshal.PtrToStringUni(lpBuffer).TrimEnd()) + Environment.NewLine +
                        ERR_MSG_CONTEXT + context;
                }
                else
                    strSystemMessage = String.Format(ERR_MSG_CODE_FORMAT, errorCode, errorCode) + Environment.NewLine +
                        String.Format(ERR_MSG_FORMAT, Marshal.PtrToStringUni(lpBuffer).TrimEnd());

            }
            // Releases the buffer that FormatMessage allocated. It is freed only when one was
            // returned.
            if (!lpBuffer.Equals(IntPtr.Zero))
            {
                Marshal.FreeHGlobal(lpBuffer);
                lpBuffer = IntPtr.Zero;
            }
            return strSystemMessage;
        }

        private void ShowLastWin32Error(UInt32 errorCode, string context = "")
        {
            if (errorCode != 0)
                ShowErrorMsg(GetWin32ErrorMsg(errorCode, context));
        }

        private void ShowErrorMsg(string errMsg)
        {
            if (String.IsNullOrEmpty(errMsg))
                return;
            Application.UseWaitCursor = false;
            // The form is used as owner only after it has been activated once. During the
            // constructor the form is not on screen, so the box is shown unowned.
            MessageBox.Show(m_IsActivated ? this : null, errMsg, ERR_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);

        }
        /// <summary>
        /// Creates the log file on the first call, named
        /// "&lt;ProductName&gt;_Errors_&lt;timestamp&gt;.log" in the application folder, and writes
        /// a header line. Every call then appends a timestamped entry.
        /// </summary>
        private void WriteToLog(string errMsg)
        {
            // NOTE: The log file is created only when there is an error.
            if (String.IsNullOrEmpty(errMsg))
                return;
            if (m_logFile == null)
            {
                m_logFile = new LogFile(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                String.Format(LOG_FILE_FORMAT, Application.ProductName, "Errors", DateTime.Now.ToLocalTime().ToString(FILE_DATE_TIME_FORMAT))));
                m_logFile.WriteLine("*** " + DateTime.Now.ToLocalTime().ToString(FILE_DATE_TIME_FORMAT) + " " +
                    Properties.Resources.LOG_APP_PART1 + " '" + Application.ProductName + "' " + Properties.Resources.LOG_APP_PART2 + ":");
            }
            m_logFile.WriteLine("--- " + DateTime.Now.ToLocalTime().ToString(FILE_DATE_TIME_FORMAT) + ":" + Environment.NewLine + errMsg);
        }
        private void RefreshControls()
        {
            // ExistChildProcess only reports whether a Process object is held, so the buttons
            // follow that state. Run is enabled exactly when Stop is not.
            btnRunChildProcess.Enabled = !m_runnerChildProcess.ExistChildProcess;
            btnStopChildProcess.Enabled = m_runnerChildProcess.ExistChildProcess;
            if (btnStopChildProcess.Enabled)
                btnStopChildProcess.Select();
            if (btnRunChildProcess.Enabled)
                btnRunChildProcess.Select();
        }
        /// <summary>
        /// Errors from closing the child are logged and shown instead of being rethrown. The
        /// buttons are refreshed in either case.
        /// </summary>
        private void StopProcess()
        {
            try
            {
                if (m_runnerChildProcess.ExistChildProcess)
                    m_runnerChildProcess.StopChildProcess();
            }
            catch (Exception exc)
            {
                string strErrMsg = exc.ToString();
                WriteToLog(strErrMsg);
                ShowErrorMsg(strErrMsg);
            }

            RefreshControls();
        }

        /// <summary>
        /// GetProcessById throws when no process has that id. The empty catch turns that into
        /// "nothing to kill", and id 0 returns at once.
        /// </summary>
        private void KillProcess(int processId)
        {
            if (processId == 0)
                return;
            Process proc = null;
            try
            {
                proc = Process.GetProcessById(processId);
            }
            catch
            {
            }
            if (proc != null)
            {
                proc.Kill();
                proc = null;
            }
        }
        #region Overrides
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (!m_IsActivated)
                m_IsActivated = true;
        }
        /// <summary>
        /// Stops the child and restores the foreground lock timeout before freeing the buffer and
        /// closing the log. Only log writes report failures here, because the form is going away.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            try
            {
                string strErrMsg;
                StopProcess();
                if (m_dwOldTimeOut != 0 && !m_ptrOldTimeOut.Equals(IntPtr.Zero))
                {
                    // Passes the saved timeout by value in pvParam, which is what the SET action
                    // expects. For example, a saved 200000 is sent as (IntPtr)200000.
                    if (!SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT, 0, (IntPtr)m_dwOldTimeOut, SPIF_SENDCHANGE))
                    {
                        strErrMsg = GetWin32ErrorMsg((UInt32)Marshal.GetLastWin32Error(), "SystemParametersInfo(..., " + m_dwOldTimeOut + ", ...)");
                        WriteToLog(strErrMsg);
                    }
                }
            }
            catch (Exception exc)
            {
                WriteToLog(exc.ToString());
            }
            finally
            {
                // Cleanup runs in finally so the unmanaged buffer and the log file are released
                // even when stopping the child throws.
                if (!m_ptrOldTimeOut.Equals(IntPtr.Zero))
                {
                    Marshal.FreeHGlobal(m_ptrOldTimeOut);
                    m_ptrOldTimeOut = IntPtr.Zero;
                }
                if (m_logFile != null)
                {
                    m_logFile.Close();
                    m_logFile.Dispose();
                    m_logFile = null;
                }
            }
        }
        #endregion
        /// <summary>
        /// Passes this form's handle to the child. A failed start shows up as ExistChildProcess
        /// still being false, and that is turned into an exception here.
        /// </summary>
        private void btnRunChildProcess_Click(object sender, EventArgs e)
        {
            try
            {
                if (!m_runnerChildProcess.ExistChildProcess)
                    m_runnerChildProcess.RunChildProcess(Handle);
                if (!m_runnerChildProcess.ExistChildProcess)
                    throw new NullReferenceException(Properties.Resources.ERR_MSG_CREATE_CHILD_PROCESS);
                m_childProcessId = m_runnerChildProcess.ChildProcessId;
            }
            catch (Exception exc)
            {
                string strErrMsg = exc.ToString();
                WriteToLog(strErrMsg);
                ShowErrorMsg(strErrMsg);

            }

            RefreshControls();
        }
        private void btnStopChildProcess_Click(object sender, EventArgs e)
        {
            StopProcess();
        }
        private void btnClose_Click(object sender, EventArgs e)
        {
            // Disabling the button and pumping messages lets it repaint as disabled, and blocks a
            // second click before Close runs.
            btnClose.Enabled = false;
            Application.DoEvents();
            Close();
        }
        /// <summary>
        /// Every 5000 ms it alternates the foreground window between this form and the child. It
        /// leaves at once while an error box from an earlier tick is open.
        /// </summary>
        private void FrmTimer_Tick(object sender, EventArgs e)
        {
            if (m_IsShowMsg)
                return;
            if (!m_runnerChildProcess.ExistChildProcess)
            {
                // A disabled Run button means the form expected a running child, so a missing
                // child is logged as an error.
                if (!btnRunChildProcess.Enabled)
                    WriteToLog(Properties.Resources.ERR_MSG_NOT_FOUND_CHILD_PROCESS);
                return;
            }
            // child process exists
            String strErrMsg = String.Empty;


            IntPtr hForegroundWindow = GetForegroundWindow();
            if (hForegroundWindow.Equals(IntPtr.Zero))
            {
                strErrMsg = GetWin32ErrorMsg((UInt32)Marshal.GetLastWin32Error(), "GetForegroundWindow()");
                WriteToLog(strErrMsg);
                return;
            }
            // This form's UI thread id. It is the target thread for AttachThreadInput below.
            int parentThreadId = (int)GetWindowThreadProcessId(Handle, IntPtr.Zero);

            IntPtr hActivateWindow = IntPtr.Zero;
            int activateProcessId = 0;


            bool isForeground;
            bool isNeedAttachThread;
            bool isAttachThreadFailed = false;
            int foregroundWindowThreadId = 0;
            // Toggles the flag and tests its negation. Starting from false, the first tick sets it
            // true and takes the else branch (this form), the second sets it false and activates
            // the child, and so on in turn.
            if (!(m_isParentWindowActivated = !m_isParentWindowActivated)) // Activate child process main window
            {
                if (m_runnerChildProcess.ExistChildProcess)
                {
                    if (!m_runnerChildProcess.ChildWindow.Equals(IntPtr.Zero))
                    {
                        hActivateWindow = m_runnerChildProcess.ChildWindow;
                        activateProcessId = m_runnerChildProcess.ChildProcessId;
                    }
                    else
                    { // the child process has no main window: report it and stop the child process
                        // With no main window there is nothing to activate. hActivateWindow stays
                        // zero, so after this report the method logs and returns below.
                        WriteToLog(Properties.Resources.ERR_MSG_NOT_FOUND_CHILD_WINDOW);
                        if (!m_IsShowMsg)
                        {
                            m_IsShowMsg = true;
                            // Disables Stop so the user cannot start a second stop while this
                            // block pumps messages.
                            btnStopChildProcess.Enabled = false;
                            Application.DoEvents();
                            ShowErrorMsg(Properties.Resources.ERR_MSG_NOT_FOUND_CHILD_WINDOW);
                            Application.DoEvents();
                            if (m_childProcessId != 0)
                            {
                                StopProcess();
                                // StopProcess drops the Process object even when Kill did not end
                                // the process. Killing by the saved id is a second attempt on the
                                // same process.
                                KillProcess(m_childProcessId); // kill the process if it is still running
                                m_childProcessId = 0;
                            }
                            else
                                StopProcess();
                            Application.DoEvents();
                            m_IsShowMsg = false;
                        }
                    }
                }
            }
            else
            { // Activate parent process(self) window
                hActivateWindow = Handle;
                activateProcessId = Process.GetCurrentProcess().Id;
            }

            if (hActivateWindow.Equals(IntPtr.Zero) || activateProcessId == 0)
            {
                WriteToLog(Properties.Resources.ERR_MSG_NOT_FOUND_ACTIVATED_WINDOW_OR_PROCESS);
                return;
            }
            isForeground = hForegroundWindow.Equals(hActivateWindow);
            // Attaching is skipped when the target already has the foreground, or when this form's
            // thread id could not be read.
            isNeedAttachThread = !isForeground && parentThreadId != 0;
            if (isNeedAttachThread)
            {   // Thread id of the foreground window
                foregroundWindowThreadId = (int)GetWindowThreadProcessId(hForegroundWindow, IntPtr.Zero);
                // Sharing input state between the foreground window's thread and this form's
                // thread allows SetForegroundWindow from this process to succeed.
                if (!AttachThreadInput(foregroundWindowThreadId, parentThreadId, true))
                {
                    isAttachThreadFailed = true;
                    strErrMsg = GetWin32ErrorMsg((UInt32)Marshal.GetLastWin32Error(), "AttachThreadInput(foregroundWindowThreadId, parentThreadId, true)");
                    WriteToLog(strErrMsg);
                }
            }

            if (!SetForegroundWindow(hActivateWindow))
            {
                strErrMsg = GetWin32ErrorMsg((UInt32)Marshal.GetLastWin32Error(), "SetForegroundWindow(hActivateWindow)");
                WriteToLog(strErrMsg);
            }

            // Detaches only when the attach succeeded, so every successful attach is paired with
            // one detach.
            if (isNeedAttachThread && !isAttachThreadFailed)
            {
                if (!AttachThreadInput(foregroundWindowThreadId, parentThreadId, false))
                {
                    strErrMsg = GetWin32ErrorMsg((UInt32)Marshal.GetLastWin32Error(), "AttachThreadInput(foregroundWindowThreadId, parentThreadId, false)");
                    WriteToLog(strErrMsg);
                }
            }


        }
        #region Events other
        /// <summary>
        /// The checkbox turns the alternating switch on and off by starting or stopping the timer.
        /// </summary>
        private void chkUseSwitch_CheckedChanged(object sender, EventArgs e)
        {
            if (chkUseSwitch.Checked)
            {
                // If FrmTimer.Disabled SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT) not work.
                if (!FrmTimer.Enabled)
                    FrmTimer.Start();
            }
            else
            {
                if (FrmTimer.Enabled)
                    FrmTimer.Stop();
            }
        }
        #endregion
    }


    /// <summary>
    /// Append-mode UTF-8 text log. It opens lazily on the first write and flushes every line, so
    /// entries are on disk even if the process ends abruptly.
    /// </summary>
    internal class LogFile : IDisposable
    {
        #region Consts
        private const string DEFAULT_FILE_NAME = "Errors.log";
        #endregion

        #region member vars
        private string m_fileName;

        private StreamWriter m_streamWriter = null;
        #endregion
        #region static
        /// <summary>
        /// Errors.log in the application base directory. A trailing backslash is added when the
        /// path lacks one.
        /// </summary>
        public static string DefaultFileName
        {
            get
            {
                String sAppPath = AppDomain.CurrentDomain.BaseDirectory; // Do not used Environment.CurrentDirectory because it is relative path on another computer.
                if (sAppPath[sAppPath.Length - 1] != '\\')
                    sAppPath = sAppPath + "\\";
                return sAppPath + DEFAULT_FILE_NAME;
            }
        }
        #endregion

        #region properties
        public string FileName
        {
            get
            {
                if (String.IsNullOrEmpty(m_fileName))
                    return DefaultFileName;
                return m_fileName;
            }
        }
        #endregion

        #region ctors
        public LogFile() { }
        /// <summary>
        /// A null or empty name keeps m_fileName unset, and the file then falls back to
        /// DefaultFileName when it is opened.
        /// </summary>
        public LogFile(string fileName)
        {
            if (!String.IsNullOrEmpty(fileName))
                m_fileName = fileName;
        }
        #endregion

        /// <summary>
        /// Calls Dispose(false), which does nothing. The stream is closed only through Dispose or
        /// Close.
        /// </summary>
        ~LogFile()
        {
            Dispose(false);
        }
        #region Implementation of IDisposable
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
        }
        #endregion

        public void Open()
        {
            if (m_streamWriter == null)
            {
                if (String.IsNullOrEmpty(m_fileName))
                    m_fileName = DefaultFileName;
                // The second argument true appends to an existing file instead of overwriting it.
                m_streamWriter = new StreamWriter(m_fileName, true, System.Text.Encoding.UTF8);
                m_streamWriter.AutoFlush = true;
            }
        }

        /// <summary>
        /// Closes any open stream first, so the next write goes to the new name. An empty name
        /// keeps the previous name.
        /// </summary>
        public void Open(string fileName)
        {
            Close();
            if (!String.IsNullOrEmpty(fileName))
                m_fileName = fileName;
            Open();
        }

        public void WriteLine(string data)
        {
            Open();
            m_streamWriter.WriteLine(data);
        }

        public void Write(string data)
        {
            Open();
            m_streamWriter.Write(data);
        }

        /// <summary>
        /// Errors from closing the stream are swallowed, and the writer is cleared in any case, so
        /// a later write reopens the file.
        /// </summary>
        public void Close()
        {
            if (m_streamWriter != null)
            {
                try
                {
                    m_streamWriter.Close();
                }
                catch
                {
                }
                m_streamWriter = null;
            }
        }
    }

}
