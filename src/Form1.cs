using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace CS
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// WriteFile marshals the managed array directly. Callers always pass 65 bytes: the report
        /// ID byte plus 64 data bytes.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WriteFile(SafeFileHandle hFile, [MarshalAs(UnmanagedType.LPArray, SizeConst = 65)] byte[] lpBuffer, uint nNumberOfBytesToWrite, ref uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// ReadFile takes a raw pointer so the wrapper below can drop the first byte while copying.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, ref uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        // Reads a report from the device and copies it, without the leading report ID byte, into INBuffer.
        public bool ReadFileManagedBuffer(SafeFileHandle hFile, [MarshalAs(UnmanagedType.LPArray, SizeConst = 65)] byte[] INBuffer, uint nNumberOfBytesToRead, ref uint lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            // This stays Zero until the allocation succeeds, so the catch block frees only memory
            // that was actually allocated.
            IntPtr pBuffer = IntPtr.Zero;

            try
            {
                pBuffer = Marshal.AllocHGlobal((int)nNumberOfBytesToRead);
                if (ReadFile(hFile, pBuffer, nNumberOfBytesToRead, ref lpNumberOfBytesRead, lpOverlapped))
                {
                    // Byte 0 of the unmanaged buffer is the report ID. For example, 65 bytes read
                    // copies 64 bytes into INBuffer[0..63], and INBuffer[64] stays zero.
                    Marshal.Copy(pBuffer + 1, INBuffer, 0, (int)lpNumberOfBytesRead - 1);

                    Marshal.FreeHGlobal(pBuffer);
                    return true;
                }
                else
                {
                    Marshal.FreeHGlobal(pBuffer);
                    return false;
                }
            }
            catch
            {
                if (pBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pBuffer);
                }
                return false;
            }
        }
        
        /// <summary>
        /// Field initializers run before the constructor, so both interfaces are looked up and
        /// opened once, when the form is created. A handle stays null if its interface was not
        /// found then.
        /// </summary>
        Interface int1 = new Interface(0);
        Interface int2 = new Interface(1);

        public Form1()
        {
            InitializeComponent();
        }

        private void INT1_Click(object sender, EventArgs e)
        {
            byte[] OUTBuffer = new byte[65];
            byte[] INBuffer = new byte[65];
            uint bytesWritten = 0;
            uint bytesRead = 0;
            // Adding 0 to the string makes the text start with the character '0'. The next lines
            // overwrite that byte with the report ID, so the typed text begins at OUTBuffer[1].
            byte[] textBytes = Encoding.GetEncoding("shift_jis").GetBytes(0 + WRITE.Text);
            // Encoded text longer than the 65-byte report is cut off.
            Array.Copy(textBytes, OUTBuffer, Math.Min(textBytes.Length, OUTBuffer.Length));
            OUTBuffer[0] = 0x00;

            // If either handle is missing, no I/O happens and READ shows the zero-filled INBuffer.
            if (int1.WriteHandleToUSBDevice != null && int1.ReadHandleToUSBDevice != null)
            {
                // The read comes only after a successful write and, with no overlapped structure,
                // waits until the device sends a report.
                if (WriteFile(int1.WriteHandleToUSBDevice, OUTBuffer, 65, ref bytesWritten, IntPtr.Zero))
                {
                    ReadFileManagedBuffer(int1.ReadHandleToUSBDevice, INBuffer, 65, ref bytesRead, IntPtr.Zero);
                }
            }

            // The whole 65-byte buffer is decoded, so trailing zero bytes appear as NUL
            // characters.
            READ.Text = Encoding.GetEncoding("shift_jis").GetString(INBuffer);
        }

        /// <summary>
        /// Same steps as INT1_Click, but for the interface opened with number 1.
        /// </summary>
        private void INT2_Click(object sender, EventArgs e)
        {
            byte[] OUTBuffer = new byte[65];
            byte[] INBuffer = new byte[65];
            uint bytesWritten = 0;
            uint bytesRead = 0;
            byte[] textBytes = Encoding.GetEncoding("shift_jis").GetBytes(0 + WRITE.Text);
            Array.Copy(textBytes, OUTBuffer, Math.Min(textBytes.Length, OUTBuffer.Length));
            OUTBuffer[0] = 0x00;

            if (int2.WriteHandleToUSBDevice != null && int2.ReadHandleToUSBDevice != null)
            {
                if (WriteFile(int2.WriteHandleToUSBDevice, OUTBuffer, 65, ref bytesWritten, IntPtr.Zero))
                {
                    ReadFileManagedBuffer(int2.ReadHandleToUSBDevice, INBuffer, 65, ref bytesRead, IntPtr.Zero);
                }
            }

            READ.Text = Encoding.GetEncoding("shift_jis").GetString(INBuffer);
        }

    }
}
