/*
 * Shows Windows message boxes that close themselves after a delay scaled to the message length,
 * and declares the native entry points the program calls: the camera library SgFGRun.dll and a few
 * user32 and kernel32 functions. Each MyMsgBox constructor starts a one-shot timer, then shows a
 * modal box and blocks until it closes. When the timer fires, the callback finds the box by its
 * title through WinAPI.FindWindow and sends it WM_CLOSE, so the MsgTitle field is the only link
 * between the constructor and the callback. The camera and Windows bindings are static externs
 * grouped in structs with no instance fields.
 */
using System;
using System.Runtime.InteropServices;

using System.Timers;

namespace FlyCamAdmin
{
    // message box
    class MyMsgBox
    {
        /// <summary>
        /// One-shot timer created by whichever constructor runs; it is null when the message is
        /// empty, because no box is shown then.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Used both as the caption passed to Show and as the window name that Timer_Elapsed
        /// searches for, so the two must stay the same string; it stays "Info" unless a constructor
        /// is given a non-empty title.
        /// </summary>
        private string MsgTitle = "Info";
        /// <summary>
        /// Blocks the calling thread until the box is closed by the user or by the timer, because
        /// MessageBox.Show is modal and runs inside the constructor.
        /// </summary>
        public MyMsgBox(string msg)
        {
            // An empty message shows nothing and creates no timer; a null message throws
            // NullReferenceException at the Length access.
            if (msg.Length > 0)
            {
                // The delay is 80 ms per character, clamped to 1 to 3 seconds: 10 characters give
                // 800 ms, raised to 1000; 20 characters give 1600 ms, kept; 50 characters give
                // 4000 ms, cut to 3000.
                double time = msg.Length * 80;
                if (time < 1000)
                {
                    time = 1000;
                }
                else if (time > 3000)
                {
                    time = 3000;
                }
                // System.Timers.Timer raises Elapsed on a thread-pool thread when no
                // SynchronizingObject is set, so the callback runs while this thread is still
                // blocked inside Show.
                timer = new Timer(time);
                timer.Elapsed += Timer_Elapsed;
                // With AutoReset false, Elapsed is raised at most once, so a box gets at most one
                // close attempt.
                timer.AutoReset = false;
                // The timer must be started before Show, because Show does not return until the
                // box is gone; starting it afterwards would leave nothing to auto-close.
                timer.Enabled = true;
                // The button result from Show is discarded, so callers cannot tell whether the
                // user pressed OK or the timer closed the box.
                System.Windows.MessageBox.Show(msg, MsgTitle, System.Windows.MessageBoxButton.OK);
                // Stops the timer once the box is closed, so it can't close a later box with
                // the same title.
                timer.Stop();
            }
        }

        /// <summary>
        /// Same flow as the single-argument constructor, but a non-empty title replaces "Info"
        /// before the box is shown, so the timer searches for that caption instead.
        /// </summary>
        public MyMsgBox(string msg, string title)
        {
            if (msg.Length > 0)
            {
                if (title != String.Empty)
                {
                    MsgTitle = title;
                }

                double time = msg.Length * 80;
                if (time < 1000)
                {
                    time = 1000;
                }
                else if (time > 3000)
                {
                    time = 3000;
                }
                timer = new Timer(time);
                timer.Elapsed += Timer_Elapsed;
                timer.AutoReset = false;
                timer.Enabled = true;
                System.Windows.MessageBox.Show(msg, MsgTitle, System.Windows.MessageBoxButton.OK);
                timer.Stop();
            }
        }

        /// <summary>
        /// Lets the caller choose the buttons; the box is still closed by WM_CLOSE, so the caller
        /// gets no choice back from it.
        /// </summary>
        public MyMsgBox(string msg, string title, System.Windows.MessageBoxButton btn)
        {
            if (msg.Length > 0)
            {
                if (title != String.Empty)
                {
                    MsgTitle = title;
                }

                double time = msg.Length * 80;
                if (time < 1000)
                {
                    time = 1000;
                }
                else if (time > 3000)
                {
                    time = 3000;
                }
                timer = new Timer(time);
                timer.Elapsed += Timer_Elapsed;
                timer.AutoReset = false;
                timer.Enabled = true;
                System.Windows.MessageBox.Show(msg, MsgTitle, btn);
                timer.Stop();
            }
        }

        /// <summary>
        /// Adds an icon and keeps a single OK button.
        /// </summary>
        public MyMsgBox(string msg, string title, System.Windows.MessageBoxImage icon)
        {
            if (msg.Length > 0)
            {
                if (title != String.Empty)
                {
                    MsgTitle = title;
                }

                double time = msg.Length * 80;
                if (time < 1000)
                {
                    time = 1000;
                }
                else if (time > 3000)
                {
                    time = 3000;
                }
                timer = new Timer(time);
                timer.Elapsed += Timer_Elapsed;
                timer.AutoReset = false;
                timer.Enabled = true;
                System.Windows.MessageBox.Show(msg, MsgTitle, System.Windows.MessageBoxButton.OK, icon);
                timer.Stop();
            }
        }

        /// <summary>
        /// Most general form, taking both buttons and icon; the delay and close logic are the same
        /// as in the other constructors.
        /// </summary>
        public MyMsgBox(string msg, string title, System.Windows.MessageBoxButton btn, System.Windows.MessageBoxImage icon)
        {
            if (msg.Length > 0)
            {
                if (title != String.Empty)
                {
                    MsgTitle = title;
                }

                double time = msg.Length * 80;
                if (time < 1000)
                {
                    time = 1000;
                }
                else if (time > 3000)
                {
                    time = 3000;
                }
                timer = new Timer(time);
                timer.Elapsed += Timer_Elapsed;
                timer.AutoReset = false;
                timer.Enabled = true;
                System.Windows.MessageBox.Show(msg, MsgTitle, btn, icon);
                timer.Stop();
            }
        }

        /// <summary>
        /// Runs on a timer thread. SendMessage waits until the box's own thread has handled
        /// WM_CLOSE, which that thread can do from inside the modal loop of Show.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The window is matched by caption alone with no class name, so the first top-level
            // window whose title equals MsgTitle is the one closed. If the user closes the box
            // first, the constructor stops the timer when Show returns.
            IntPtr msgBoxHwnd = WinAPI.FindWindow(null, MsgTitle);
            if (msgBoxHwnd != IntPtr.Zero)
            {
                // 0x0010 is the standard Windows WM_CLOSE message identifier.
                uint WM_CLOSE = 0x0010;
                WinAPI.SendMessage(msgBoxHwnd, WM_CLOSE, 0, 0);
            }
        }


    }

    /// <summary>
    /// Static P/Invoke bindings to SgFGRun.dll using the stdcall convention. Every function but the
    /// debug-level setter returns an int status. Each byte[] or int[] argument is passed as a
    /// pointer to the array's first element, so the caller must allocate it large enough
    /// beforehand. Ref arguments let the native side read and write the caller's variable.
    /// </summary>
    public struct CamAPI
    {
        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_func_init();

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_func_exit();

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void usb_cam_set_debug_level(int level);

        /// <summary>
        /// The caller supplies sn_array; the native code writes into it, and the returned int is
        /// the call's result.
        /// </summary>
        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_scan_devices(int[] sn_array);

        /// <summary>
        /// size is passed by reference, so the native code can read the value the caller set and
        /// overwrite it with a new one.
        /// </summary>
        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_liveview_frame(int sn, byte[] buf, ref uint size);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_img_data(int sn, byte[] buf, ref uint size, byte[] fn);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_img_package(int sn, byte[] buf);

        /// <summary>
        /// Takes a buffer already filled by the caller and reports head_size, img_size and fn
        /// through its reference and array arguments, with no int sn argument.
        /// </summary>
        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_parse_img_header(byte[] buf, ref uint head_size, ref uint img_size, byte[] fn);
        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_img_file(int sn, byte[] folder, byte[] fname);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_log_file(int sn, byte[] fn);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_img_cnt(int sn, ref int img_cnt);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_free_pic_cnt(int sn, ref int free_cnt);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_img_ready(int sn, ref int img_rdy);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_set_exposure_param(int sn, int exp_speed, int iso);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_exposure_param(int sn, ref int exp_speed, ref int iso);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_set_shut_down(int sn);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_set_capture(int sn);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_set_prepare_img(int sn, int param, int idx1, int idx2);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_set_clean_img_all(int sn);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_set_clean_img_idx_cnt(int sn, int start_idx, int img_cnt);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_set_clean_img(int sn, int idx);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_set_format_card(int sn);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_check_upgrade(int sn, byte[] path, byte[] file);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_system_upgrade(int sn, byte[] path, byte[] file);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_dev_ver(int sn, byte[] dev_ver);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_model(int sn, byte[] cam_model);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_cam_type(int sn, ref int type);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_set_reboot(int sn);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_msh_cnt(int sn, ref int cnt);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_set_msh_cnt(int sn, int cnt);

        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_set_host_link(int sn, int link);

        /// <summary>
        /// cnt is passed by reference and img_dir_info is a caller-allocated array the native code
        /// writes into.
        /// </summary>
        [DllImport("SgFGRun.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int usb_cam_get_img_dir_info(int sn, ref int cnt, int[] img_dir_info);
    }

    /// <summary>
    /// Win32 bindings; only FindWindow and SendMessage are used in this file. With SetLastError
    /// true, the Win32 error code can be read afterwards with Marshal.GetLastWin32Error.
    /// </summary>
    public struct WinAPI
    {
        /// <summary>
        /// No CharSet is given, so the default ANSI marshalling applies and strings are converted
        /// to the ANSI code page before the caption comparison.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(
            string lpClassName,
            string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindowEx(
            IntPtr hwndParent,
            uint hwndChildAfter,
            string lpszClass,
            string lpszWindow);

        /// <summary>
        /// wParam and lParam are declared as 32-bit ints, which is enough for WM_CLOSE, where both
        /// are 0.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int SendMessage(
            IntPtr hwnd,
            uint wMsg,
            int wParam,
            int lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern void SetForegroundWindow(
            IntPtr hwnd);

        [DllImport("kernel32.dll")]
        public static extern int WinExec(
            string exeName,
            int operType);

        [DllImport("kernel32.dll")]
        public static extern int SetProcessWorkingSetSize(
            IntPtr process,
            int minSize,
            int maxSize);
    }

    // Constant control variables   
    public struct SysCtrl
    {
        // only supports 5 cams max
        public const int supported_cam_number = 5;
        // internal usage for debugging
        public const bool internal_usage = true;
        // seagull usage
        public const bool seagull_usage = false;
    }

}
