/*
 * Runs a single-instance Windows tray client that loops between a login dialog and a main window
 * until the user stops choosing to change account. Settings.Load reads a key=value file from the
 * user's application-data folder once at startup, and that same Settings object is handed to every
 * LoginForm and MainForm the loop creates. Res supplies the shared status colours, status labels,
 * drawn status dots, tray icons, a notification sound and taskbar flashing. Error handlers
 * installed before any form opens report unhandled exceptions in a message box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Helper
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool createdNew;
            // The named mutex is requested as initially owned; createdNew is false when another
            // process already holds a mutex of that name, so a second copy only shows a notice and
            // exits.
            using (var mutex = new Mutex(true, "Helper_Operator_Client_SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("Программа Helper уже запущена. Её значок — в области уведомлений рядом с часами.",
                        "Helper", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // ThreadException catches exceptions raised on the UI thread, and
                // UnhandledException covers other threads; both route to ShowError.
                Application.ThreadException += delegate (object s, ThreadExceptionEventArgs e) { ShowError(e.Exception); };
                AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e) { ShowError(e.ExceptionObject as Exception); };

                Settings st = Settings.Load();
                // Automatic login is allowed only on the first pass; after any account switch the
                // login dialog opens with allowAuto false.
                bool allowAuto = true;
                string errMsg = null;
                for (; ; )
                {
                    Session sess;
                    using (LoginForm lf = new LoginForm(st, allowAuto, errMsg))
                    {
                        // Cancelling the dialog, or closing it without a Result, ends the loop and
                        // so the whole program.
                        if (lf.ShowDialog() != DialogResult.OK || lf.Result == null)
                            break;
                        sess = lf.Result;
                    }
                    allowAuto = false;
                    errMsg = null;
                    using (MainForm mf = new MainForm(st, sess))
                    {
                        Application.Run(mf);
                        // Closing the main window ends the program unless MainForm set
                        // ChangeAccount, in which case the loop shows the login dialog again.
                        if (!mf.ChangeAccount) break;
                    }
                }
                // Keeps the mutex referenced until the loop is over, so the single-instance hold
                // lasts for the whole session.
                GC.KeepAlive(mutex);
            }
        }

        /// <summary>
        /// A null exception is shown as unknown, and any failure while showing the box is swallowed
        /// so the error handlers never throw themselves.
        /// </summary>
        static void ShowError(Exception ex)
        {
            try
            {
                MessageBox.Show("Произошла ошибка:\n\n" + (ex == null ? "неизвестная" : ex.Message) +
                    "\n\nЕсли она повторяется, сообщите администратору сайта.", "Helper",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }
    }

    /// <summary>Встроенные ресурсы: иконка, звук, яркие значки статусов.</summary>
    public static class Res
    {
        /// <summary>
        /// Status colours shared by the status dots and the tray icon.
        /// </summary>
        public static readonly Color Online = Color.FromArgb(46, 160, 67);
        public static readonly Color Away = Color.FromArgb(230, 150, 30);
        public static readonly Color Offline = Color.FromArgb(200, 55, 45);
        public static readonly Color Brand = Color.FromArgb(38, 116, 209);

        static Icon _app;
        public static Icon AppIcon
        {
            get
            {
                // Loaded on first use from the embedded resource; if that resource is absent, the
                // stock application icon is cached instead.
                if (_app == null)
                {
                    Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Helper.Helper.ico");
                    _app = s != null ? new Icon(s) : SystemIcons.Application;
                }
                return _app;
            }
        }

        /// <summary>
        /// Any value other than "online" or "away", including null, counts as offline, and
        /// StatusText follows the same rule.
        /// </summary>
        public static Color StatusColor(string status)
        {
            if (status == "online") return Online;
            if (status == "away") return Away;
            return Offline;
        }
        public static string StatusText(string status)
        {
            if (status == "online") return "Онлайн";
            if (status == "away") return "Перерыв";
            return "Офлайн";
        }

        /// <summary>Яркий круглый значок с тёмной обводкой.</summary>
        public static Bitmap Dot(Color c, int size)
        {
            Bitmap b = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Leaves a 3-pixel margin on every side, so for size 16 the circle is 10 pixels
                // wide and starts at (3,3).
                int d = size - 6;
                using (SolidBrush br = new SolidBrush(c)) g.FillEllipse(br, 3, 3, d, d);
                using (Pen pen = new Pen(ControlPaint.Dark(c), 1f)) g.DrawEllipse(pen, 3, 3, d, d);
            }
            return b;
        }

        /// <summary>Иконка для области уведомлений: иконка приложения + цветной кружок статуса.</summary>
        public static Icon TrayIcon(string status)
        {
            // Draws the 16x16 app icon and overlays a 7-pixel status circle with a white outline
            // in the lower-right corner, starting at (8,8).
            Bitmap b = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (Icon small = new Icon(AppIcon, 16, 16))
                    g.DrawIcon(small, new Rectangle(0, 0, 16, 16));
                Color c = StatusColor(status);
                using (SolidBrush br = new SolidBrush(c)) g.FillEllipse(br, 8, 8, 7, 7);
                using (Pen pen = new Pen(Color.White, 1f)) g.DrawEllipse(pen, 8, 8, 7, 7);
            }
            // GetHicon creates an unmanaged icon handle; the result is cloned so the temporary
            // handle can be released through FreeIcon and the bitmap disposed, while the returned
            // Icon stays usable.
            IntPtr h = b.GetHicon();
            Icon ic = (Icon)Icon.FromHandle(h).Clone();
            try { FreeIcon(h); } catch { }
            b.Dispose();
            return ic;
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        static SoundPlayer _ding;
        /// <summary>
        /// The wave resource is loaded once and cached; if it is missing, _ding stays null and
        /// every call plays the system asterisk sound instead.
        /// </summary>
        public static void Ding()
        {
            try
            {
                if (_ding == null)
                {
                    Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Helper.ding.wav");
                    if (s == null) { SystemSounds.Asterisk.Play(); return; }
                    _ding = new SoundPlayer(s);
                    // Loads the sound data up front so later Play calls can start without reading
                    // the stream again.
                    _ding.Load();
                }
                _ding.Play();
            }
            catch { }
        }

        /// <summary>
        /// Wraps DestroyIcon so TrayIcon can call it inside its own try/catch and ignore any
        /// failure to free the handle.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void FreeIcon(IntPtr h) { DestroyIcon(h); }

        public static void Flash(Form f)
        {
            try
            {
                FLASHWINFO fi = new FLASHWINFO();
                fi.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
                fi.hwnd = f.Handle;
                fi.dwFlags = 0x0F;      // FLASHW_ALL | FLASHW_TIMERNOFG
                // With the timer-until-foreground flag, the flash keeps going until the window is
                // brought to the front; a timeout of 0 uses the default cursor blink rate.
                fi.uCount = uint.MaxValue;
                fi.dwTimeout = 0;
                FlashWindowEx(ref fi);
            }
            catch { }
        }

        /// <summary>
        /// Hands the address to the shell so the default handler opens it; if that fails, the
        /// address is shown in a message box instead.
        /// </summary>
        public static void OpenUrl(string url)
        {
            try { System.Diagnostics.Process.Start(url); }
            catch { MessageBox.Show("Не удалось открыть адрес:\n" + url, "Helper", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
    }

    /// <summary>
    /// Holds the user's preferences in public fields, with the defaults a new user gets; Load fills
    /// them from disk and Save writes them all back.
    /// </summary>
    public class Settings
    {
        public const string DefaultServer = "http://support-desk.example";
        public string Server = DefaultServer;
        public string Login = "";
        public string Password = "";
        public bool SavePassword = true;
        public bool AutoLogin = false;
        public string Status = "online";
        public bool Sound = true;
        /// <summary>
        /// X and Y of -1 mean no saved window position, and W, H and Split are the default window
        /// size and splitter position.
        /// </summary>
        public int X = -1, Y = -1, W = 860, H = 580, Split = 210;
        public bool Maximized = false;
        public bool TrayHintShown = false;

        static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Helper"); }
        }
        static string FilePath { get { return Path.Combine(Dir, "settings.ini"); } }
        /// <summary>
        /// Extra entropy for DPAPI: a password saved with it can only be read back with the same
        /// bytes, by the same Windows user.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Helper-operator-client");

        /// <summary>
        /// Returns defaults when the file is missing. If reading the file fails partway, the fields
        /// set so far are kept and the rest stay at their defaults.
        /// </summary>
        public static Settings Load()
        {
            Settings s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                var d = new System.Collections.Generic.Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    // Only the first '=' splits key from value, so values may contain '='; lines
                    // with no key are skipped, and a repeated key keeps its last value.
                    if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
                s.Server = Get(d, "server", s.Server);
                s.Login = Get(d, "login", "");
                // Boolean flags are true only for the exact text "1"; any other value reads as
                // false.
                s.SavePassword = Get(d, "save_password", "1") == "1";
                s.AutoLogin = Get(d, "auto_login", "0") == "1";
                s.Status = Get(d, "status", "online");
                s.Sound = Get(d, "sound", "1") == "1";
                s.X = Int(d, "x", -1); s.Y = Int(d, "y", -1);
                s.W = Int(d, "w", s.W); s.H = Int(d, "h", s.H); s.Split = Int(d, "split", s.Split);
                s.Maximized = Get(d, "maximized", "0") == "1";
                s.TrayHintShown = Get(d, "tray_hint", "0") == "1";
                string pw = Get(d, "password", "");
                if (pw.Length > 0)
                {
                    try
                    {
                        // The stored password is Base64 text of DPAPI-encrypted UTF-8 bytes; bad
                        // Base64, or data encrypted for another user, leaves the password empty.
                        byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(pw), Entropy, DataProtectionScope.CurrentUser);
                        s.Password = Encoding.UTF8.GetString(raw);
                    }
                    catch { s.Password = ""; }
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Creates the folder if needed and rewrites the whole file in UTF-8, silently ignoring any
        /// failure.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                string enc = "";
                // The password is encrypted only when it is saved and not empty; otherwise an
                // empty password entry is written, so clearing the save option removes the stored
                // password next time Save runs.
                if (SavePassword && Password.Length > 0)
                {
                    try { enc = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), Entropy, DataProtectionScope.CurrentUser)); }
                    catch { enc = ""; }
                }
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("server=" + Server);
                sb.AppendLine("login=" + Login);
                sb.AppendLine("password=" + enc);
                sb.AppendLine("save_password=" + (SavePassword ? "1" : "0"));
                sb.AppendLine("auto_login=" + (AutoLogin ? "1" : "0"));
                sb.AppendLine("status=" + Status);
                sb.AppendLine("sound=" + (Sound ? "1" : "0"));
                // Numbers are written with the invariant culture, matching how Int parses them
                // back on load.
                sb.AppendLine("x=" + X.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine("y=" + Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine("w=" + W.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine("h=" + H.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine("split=" + Split.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine("maximized=" + (Maximized ? "1" : "0"));
                sb.AppendLine("tray_hint=" + (TrayHintShown ? "1" : "0"));
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        static string Get(System.Collections.Generic.Dictionary<string, string> d, string k, string def)
        { string v; return d.TryGetValue(k, out v) ? v : def; }
        /// <summary>
        /// Falls back to def when the key is missing or its value is not an integer, for example
        /// "x=abc" leaves X at -1.
        /// </summary>
        static int Int(System.Collections.Generic.Dictionary<string, string> d, string k, int def)
        { int v; return int.TryParse(Get(d, k, ""), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : def; }
    }
}
