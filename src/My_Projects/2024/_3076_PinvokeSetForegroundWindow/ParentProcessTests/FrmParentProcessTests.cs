using System;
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
        private const UInt32 TIME_OUT = 200000;
        #endregion

        #region DLL imports
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SystemParametersInfo(UInt32 uiAction, UInt32 uiParam, IntPtr pvParam, UInt32 fWinIni);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SystemParametersInfo(UInt32 uiAction, UInt32 uiParam, out UInt32 pvParam, UInt32 fWinIni);
        #endregion

        private static UInt32 ReadTimeOut()
        {
            Assert.True(SystemParametersInfo(SPI_GETFOREGROUNDLOCKTIMEOUT, 0, out UInt32 timeOut, 0));
            return timeOut;
        }

        private static FrmParentProcess ShowForm()
        {
            Assert.True(SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT, 0, (IntPtr)TIME_OUT, 0));
            FrmParentProcess form = new FrmParentProcess();
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static Control Find(Form form, string name) => form.Controls[name];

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

        [Fact]
        public void Close_RestoresForegroundLockTimeout()
        {
            FrmParentProcess form = ShowForm();
            ((Button)Find(form, "btnClose")).PerformClick();
            Application.DoEvents();
            Assert.True(form.IsDisposed);
            Assert.Equal(TIME_OUT, ReadTimeOut());
        }
    }
}
