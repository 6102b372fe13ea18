using System;
using System.Windows.Forms;

namespace CS
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Runs the message loop on this STA thread. The Form1 constructor opens both
            // interfaces before the window is shown.
            Application.Run(new Form1());
        }
    }
}
