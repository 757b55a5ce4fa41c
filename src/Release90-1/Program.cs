/*
 * Starts the Windows Forms message loop with an AutoUpdate form built from the command-line
 * arguments.
 */
using System;

namespace AutoUpdate
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。第一个参数是版本,如 90-1。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            System.Windows.Forms.Application.Run(new AutoUpdate(args));
        }
    }
}
