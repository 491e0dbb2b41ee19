/*
 * Runs the Windows Forms message loop on an STA thread with visual styles enabled, and uses the
 * main form as the application window.
 */
using System;
using System.Windows.Forms;

namespace BLuESample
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
            Application.Run(new UI.MainForm());
        }
    }
}
