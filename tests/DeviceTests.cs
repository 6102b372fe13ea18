/*
 * Tests that drive the program's window and its Interface class, steering which devices appear
 * attached through an environment variable, then checking which interfaces open handles and what
 * text comes back. xUnit builds a fresh instance for each test and disposes it afterward, so a
 * list set by one test is cleared before the next.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CS.Tests
{
    /// <summary>
    /// Runs the program's own classes against the stand-in device in stubs/, whose list of
    /// attached hardware IDs HID_STUB_DEVICES replaces. The tests share that variable, so none
    /// of them runs in parallel with another.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        const string Variable = "HID_STUB_DEVICES";

        public void Dispose()
        {
            // Clearing the variable returns every later test to the default device list, the null
            // case in the theory below.
            Environment.SetEnvironmentVariable(Variable, null);
        }

        [Fact]
        public void StartShowsTheWindowWithItsControls()
        {
            Form shown = null;
            string names = null;
            EventHandler close = null;
            // The handler removes itself first so it runs only once. Idle fires once the message
            // loop has nothing to do, by which point the window is up.
            close = (sender, e) =>
            {
                Application.Idle -= close;
                shown = Application.OpenForms[0];
                // Names are sorted so control order does not matter, giving for example "True:
                // INT1,INT2,READ,WRITE".
                names = shown.Visible + ": " + string.Join(",", shown.Controls.Cast<Control>().Select(c => c.Name).OrderBy(n => n));
                // Closing the window lets the entry point invoked below return.
                shown.Close();
            };
            Application.Idle += close;

            typeof(Form1).Assembly.EntryPoint.Invoke(null, null);

            Assert.IsType<Form1>(shown);
            Assert.Equal("True: INT1,INT2,READ,WRITE", names);
        }

        [Theory]
        // The default device: both interfaces, and no third one.
        [InlineData(null, true, true, false)]
        [InlineData(@"HID\VID_1234&PID_5678&MI_00;HID\VID_1234&PID_5678&MI_01", false, false, false)]
        // Members without MI_ and of another VID/PID are passed over on the way to a match.
        [InlineData(@"HID\VID_04D8&PID_003F;HID\VID_1234&PID_5678&MI_00;HID\VID_04D8&PID_003F&MI_00", true, false, false)]
        public void LookupOpensBothHandlesOfAnAttachedInterfaceOnly(string devices, bool first, bool second, bool third)
        {
            Environment.SetEnvironmentVariable(Variable, devices);

            // The flag at index n is the expectation for interface number n, so index 2 checks
            // that no third interface opens.
            bool[] expected = { first, second, third };
            for (int number = 0; number < expected.Length; number++)
            {
                Interface found = new Interface(number);
                Assert.Equal(expected[number], found.WriteHandleToUSBDevice != null);
                Assert.Equal(expected[number], found.ReadHandleToUSBDevice != null);
                // The && skips IsInvalid when no handles are expected, so a null handle is never
                // dereferenced.
                Assert.False(expected[number] && (found.WriteHandleToUSBDevice.IsInvalid || found.ReadHandleToUSBDevice.IsInvalid));
            }
        }

        static string Click(Form1 form, string button, string text)
        {
            form.Controls["WRITE"].Text = text;
            ((Button)form.Controls[button]).PerformClick();
            // Trailing NUL characters are trimmed, so a zero-padded buffer still compares equal to
            // the sent text.
            return form.Controls["READ"].Text.TrimEnd('\0');
        }

        [Fact]
        public void Int1EchoesTheTextInShiftJis()
        {
            using (Form1 form = new Form1())
            {
                form.Show();
                Assert.Equal("日本語 text ｶﾅ", Click(form, "INT1", "日本語 text ｶﾅ"));
            }
        }

        [Fact]
        public void Int2ReachesInterfaceOneAndInt1InterfaceZero()
        {
            // Only interface MI_01 is attached, so INT2 echoes its text while INT1 gets an empty
            // reply.
            Environment.SetEnvironmentVariable(Variable, @"HID\VID_04D8&PID_003F&MI_01");
            using (Form1 form = new Form1())
            {
                form.Show();
                Assert.Equal("second", Click(form, "INT2", "second"));
                Assert.Equal("", Click(form, "INT1", "first"));
            }
        }
    }
}
