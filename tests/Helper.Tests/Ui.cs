/*
 * Static helpers the job tests drive the windows with. It keeps a throwaway config folder and
 * finds a free port. It finds controls and toolbar items by type and caption, and waits while
 * pumping messages. It sends real mouse and key input through xdotool, answers modal windows from
 * a timer and sends visitor requests to the stand.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Helper;
using Xunit;

namespace Helper.Tests
{
    // Общее для тестов: настройки во временной папке, поиск элементов окна, ожидание с прокачкой сообщений.
    static class Ui
    {
        /// <summary>
        /// A new folder for each run keeps test settings apart from the user's and from other runs.
        /// </summary>
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "helper-tests-" + Guid.NewGuid().ToString("N"));

        static Ui()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
            // Программа, стенд и xunit делят один пул потоков, а Mono добавляет потоки медленно.
            ThreadPool.SetMinThreads(32, 32);
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // Port 0 lets the OS choose. The listener is stopped right away so that the stand can
            // bind the port afterwards.
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// The search is depth-first, with each control added before its children, so results
        /// follow the Controls order.
        /// </summary>
        public static List<T> All<T>(Control root) where T : Control
        {
            List<T> r = new List<T>();
            foreach (Control c in root.Controls)
            {
                if (c is T) r.Add((T)c);
                r.AddRange(All<T>(c));
            }
            return r;
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            // Returns the first control with exactly this text, or null.
            return All<T>(root).Find(c => c.Text == text);
        }

        public static ToolStripItem Item(ToolStripItemCollection items, string text)
        {
            foreach (ToolStripItem i in items)
            {
                // An item's own text is checked before its drop-down items are searched.
                if (i.Text == text) return i;
                ToolStripDropDownItem dd = i as ToolStripDropDownItem;
                ToolStripItem r = dd != null ? Item(dd.DropDownItems, text) : null;
                if (r != null) return r;
            }
            return null;
        }

        public static void Wait(Func<bool> done, string what)
        {
            // There are 15 seconds in all. DoEvents lets timers, callbacks and painting run on the
            // test thread, which owns the forms.
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // done is checked once more, so a condition met at the very end still passes.
            Assert.True(done(), "не дождались: " + what);
        }

        // Мышь и клавиатура, как у человека (у LinkLabel в Mono нет рабочего PerformClick).
        public static void Xdotool(string args)
        {
            Process.Start("xdotool", args).WaitForExit();
        }

        public static void Click(Control c)
        {
            // The point is 3 px in from the left edge, at half height, in screen coordinates.
            System.Drawing.Point p = c.PointToScreen(new System.Drawing.Point(3, c.Height / 2));
            Xdotool("mousemove " + p.X + " " + p.Y + " click 1");
        }

        // Ответ на модальное окно (MessageBox, параметры соединения): таймер находит его в OpenForms.
        public static void Answer(string title, Action<Form> act)
        {
            // A WinForms timer ticks on the UI thread, including inside a modal dialog's loop. It
            // is stopped before act runs, so act runs once even if it pumps messages itself.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                    if (f.Text == title) { t.Stop(); t.Dispose(); act(f); return; }
            };
            t.Start();
        }

        // Посетитель сайта пишет в чат или уходит (visitor.php стенда).
        public static JObj Visitor(string server, string action, string vid, string text)
        {
            // "owner" is fixed as the account, and the page URL and title are the same in every
            // request.
            NameValueCollection f = new NameValueCollection { { "a", action }, { "account", "owner" }, { "vid", vid },
                { "url", "http://shop.example/cart" }, { "title", "Корзина" }, { "text", text } };
            // UploadValues POSTs the fields form-encoded, which is what the stand parses from the
            // body.
            using (WebClient wc = new WebClient())
                return new JObj((Dictionary<string, object>)Json.Parse(Encoding.UTF8.GetString(wc.UploadValues(server + "/api/visitor.php", f))));
        }
    }
}
