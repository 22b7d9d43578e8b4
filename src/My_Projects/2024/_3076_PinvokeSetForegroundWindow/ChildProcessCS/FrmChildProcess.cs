/*
 * A window for a child process that, on its first close request, posts WM_USER + 10 to the window
 * handle given to its constructor and cancels the close. The child then keeps running until the
 * parent ends it. m_isStopAsked limits this to one post. A later close, or one whose post fails,
 * goes ahead.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ChildProcess
{
    public class FrmChildProcess : Form
    {
        #region Consts
        private const UInt32 WM_USER = 0x00000400;
        #endregion

        #region member vars
        private IntPtr m_hParentWindow = IntPtr.Zero;

        private bool m_isStopAsked = false;
        #endregion

        #region DLL imports
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool PostMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);
        #endregion

        #region ctors
        public FrmChildProcess(IntPtr hParentWindow)
        {
            m_hParentWindow = hParentWindow;
            Text = Properties.Resources.CHILD_CAPTION;
            StartPosition = FormStartPosition.CenterScreen;
        }
        #endregion

        #region Overrides
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base call raises FormClosing first, so its handlers run before this override
            // decides whether to cancel.
            base.OnFormClosing(e);
            // The parent stops the child: ask it once (WM_USER + 10) and keep running until it does.
            if (!m_isStopAsked && PostMessage(m_hParentWindow, WM_USER + 10, IntPtr.Zero, IntPtr.Zero))
            {
                m_isStopAsked = true;
                e.Cancel = true;
            }
        }
        #endregion
    }
}
