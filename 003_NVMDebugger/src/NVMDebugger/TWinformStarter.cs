/*
 * Runs a Windows Forms window on its own STA thread next to a console loop, and offers console
 * helpers. StartForm starts that thread only when none is running, and MainWinForm runs the
 * message loop until the form closes, then clears MainForm. Quit marshals Close onto the form's
 * thread, waits up to two seconds each for that and for the thread, then exits the application.
 * TryReadLine reads a console line by polling, so the caller can stop it through its ref flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

using System.Diagnostics;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Threading;

namespace NVMDebugger
{
    public class TWinformStarter
    {
        /// <summary>
        /// Shared between the caller's thread and the form thread: set by StartForm and cleared
        /// when Application.Run returns.
        /// </summary>
        private static Form MainForm = null;

        private static Thread t = null;
        
        //Runs the form.  Make sure you set InvokeRequired and forward appropriately!
        //For simplicity, I'suggest calling this through a delegate with BeginInvoke.
        private delegate void closefrm();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);


        //Starts the form on its own STA thread.
        public static void StartForm( Form frm)
        {
            // A finished thread is dropped so a new form can start; while one is alive, later
            // calls are ignored and their form is not shown.
            if (t != null && !t.IsAlive) t = null;

            if ( t == null )
            {
                MainForm = frm;
                t = new Thread( new ThreadStart( MainWinForm ) );
                t.Name= "frm_"+frm.Name;
                // Windows Forms needs a single-threaded apartment on the thread that runs its
                // message loop.
                t.SetApartmentState( ApartmentState.STA );
                t.Start();
            }
        }

        public static void Quit()
        {
            // Copied to a local because the form thread sets MainForm to null once its loop ends.
            Form f = MainForm;
            if (t != null && f != null)
            {
                closefrm close = new closefrm(f.Close);
                // Close has to run on the form's own thread; BeginInvoke is waited on for at most
                // 2 s.
                if (f.InvokeRequired)
                {
                    IAsyncResult ar = f.BeginInvoke(close);
                    ar.AsyncWaitHandle.WaitOne(2000);
                }
                else f.Invoke(close);
                if (t.IsAlive) t.Join(2000);
                Application.Exit();
            }
        }
        [STAThread]
        private static void MainWinForm()
        {
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault( false );
            MainForm.Show();
            Application.Run( MainForm );
            MainForm = null;
        }

        /// <summary>
        /// Read a line from the console.  Returns null once Quit is set.
        /// </summary>
        /// <param name="Quit">set to true to stop waiting for input</param>
        /// <returns></returns>
        public static string TryReadLine(ref bool Quit)
        {
            bool inputRedirected = IsInputRedirected();

            StringBuilder sb = new StringBuilder();
                while (!Quit)
                {
                    // Checks for input without blocking, using KeyAvailable for a real console and
                    // Peek for redirected input; otherwise it sleeps 30 ms and checks Quit again.
                    if (!(!inputRedirected ? Console.KeyAvailable : Console.In.Peek() != -1))
                    {
                        System.Threading.Thread.Sleep(30);
                        continue;
                    }
                ConsoleKeyInfo cki = inputRedirected ? KeyFromChar(Console.In.Read()) : Console.ReadKey(true);
                if (cki.Key == ConsoleKey.Enter)
                {
                    Console.WriteLine();
                    return sb.ToString();
                }

                if (cki.Key == ConsoleKey.Backspace)
                {
                    if (sb.Length > 0)
                    {
                        sb.Remove(sb.Length - 1, 1);
                        Console.Write("\b \b");
                    }
                }
                else if (cki.KeyChar != (char)0)
                {
                    sb.Append(cki.KeyChar);
                    Console.Write(cki.KeyChar);
                }
            }

            return null;
        }


        /// <summary>
        /// A newline becomes Enter and ends the line; carriage return and end of stream become a
        /// key with char 0, which TryReadLine ignores; any other character is appended.
        /// </summary>
        private static ConsoleKeyInfo KeyFromChar(int c)
        {
            if (c == '\n') return new ConsoleKeyInfo('\n', ConsoleKey.Enter, false, false, false);
            if (c == '\r' || c < 0) return new ConsoleKeyInfo((char)0, (ConsoleKey)0, false, false, false);
            return new ConsoleKeyInfo((char)c, (ConsoleKey)0, false, false, false);
        }

        public static bool IsInputRedirected()
        {
            // A largest window height of 0 is taken to mean there is no console window, so input
            // is read as a stream.
            return Console.LargestWindowHeight == 0;
        }

        public static void HideConsoleWindow()
        {
            Process p = Process.GetCurrentProcess();
            IntPtr h = p.MainWindowHandle;
            if (h != IntPtr.Zero)
            {
                ShowWindow(h, 0);   //SW_HIDE
            }

        }
    }
}
