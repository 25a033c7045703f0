/*
 * Runs the operator's main window. A 2-second timer calls Poll, which queries the server on a
 * thread-pool thread and hands the result back through UI (BeginInvoke), so all fields are read
 * and written on the UI thread only. PollDone merges the returned dialog list and messages into
 * _dialogs and the owner-drawn _list, loads each new dialog's history, and renders the selected
 * dialog into a RichTextBox. History, send and close requests follow the same background-then-UI
 * pattern. A user close only hides the window to the tray; ExitApp sets _exiting so the real close
 * saves geometry, stops the timers, removes the tray icon and calls logout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Helper
{
    // Главное окно оператора: список его диалогов и окно переписки.
    public class MainForm : Form
    {
        /// <summary>
        /// Timer interval in milliseconds. Poll skips a tick while the previous request is still
        /// running, so a slow server stretches the real gap between requests.
        /// </summary>
        const int PollMs = 2000;

        readonly Settings _s;
        readonly Session _sess;
        /// <summary>
        /// Taken from the session, so every request in this form goes through the session's Api and
        /// its Server.
        /// </summary>
        readonly Api _api;

        /// <summary>
        /// Dialogs keyed by server id, kept in step with _list.Items: PollDone adds to both, and
        /// RemoveDialog removes from both.
        /// </summary>
        readonly Dictionary<int, Dialog> _dialogs = new Dictionary<int, Dialog>();
        /// <summary>
        /// An id leaves this set only through the IntersectWith in PollDone, once a poll response
        /// stops listing that dialog.
        /// </summary>
        readonly HashSet<int> _closing = new HashSet<int>(); // закрываются, но сервер ещё не согласился
        /// <summary>
        /// Dialog shown on the right, or null while the empty panel is shown. It is changed by
        /// ShowDialogView and cleared by RemoveDialog.
        /// </summary>
        Dialog _current;
        /// <summary>
        /// Highest "last" value the server has returned, sent as "since" on each poll. It only ever
        /// grows.
        /// </summary>
        int _since;
        /// <summary>
        /// True while a poll request is outstanding. It is set in Poll and cleared in the UI
        /// callback, both on the UI thread.
        /// </summary>
        bool _polling;
        /// <summary>
        /// Dialogs found by the first successful poll already existed at startup, so they are not
        /// marked IsNew and do not trigger a notification of their own.
        /// </summary>
        bool _firstPoll = true;
        string _status;
        /// <summary>
        /// Consecutive failed polls. PollDone resets it to zero, and the warning balloon fires only
        /// when it reaches exactly 3, so it shows once per outage.
        /// </summary>
        int _failures;
        /// <summary>
        /// Set only by ExitApp. It lets OnClosing really close the form instead of hiding it to the
        /// tray.
        /// </summary>
        bool _exiting;
        /// <summary>
        /// Flipped every 500 ms by Blink. DrawDialogItem uses it to switch unread rows between two
        /// orange shades.
        /// </summary>
        bool _blinkOn;
        /// <summary>
        /// Id of the dialog named in the last message balloon. Clicking the balloon selects that
        /// dialog if it still exists.
        /// </summary>
        int _balloonDialog;

        // Выставляется, когда оператор уходит на другой аккаунт.
        public bool ChangeAccount;

        // Интерфейс
        ToolStrip _tool;
        ToolStripDropDownButton _statusBtn;
        ToolStripButton _soundBtn;
        StatusStrip _statusBar;
        ToolStripStatusLabel _conn;
        SplitContainer _split;
        ListBox _list;
        Panel _chatPanel, _emptyPanel, _headPanel, _inputPanel;
        Label _visitor;
        LinkLabel _page;
        RichTextBox _view;
        TextBox _input;
        Button _send;
        NotifyIcon _tray;
        /// <summary>
        /// Three tray items in the order online, away, offline. SetStatus checks them by index
        /// against the same order.
        /// </summary>
        ToolStripMenuItem[] _trayStatus;
        Timer _pollTimer, _blinkTimer;

        /// <summary>
        /// _normal is the form's own font and is not created here, so Dispose frees only the four
        /// fonts created in the constructor.
        /// </summary>
        Font _bold, _normal, _viewFont, _viewBold, _small;

        public MainForm(Settings s, Session sess)
        {
            _s = s;
            _sess = sess;
            _api = sess.Api;
            // Any saved status other than away or offline, including an empty or unknown one,
            // starts as online.
            _status = (s.Status == "away" || s.Status == "offline") ? s.Status : "online";

            Font = SystemFonts.MessageBoxFont;
            _normal = Font;
            _bold = new Font(Font, FontStyle.Bold);
            // 0.75 pt smaller than the form font; for example, a 9 pt message-box font gives 8.25
            // pt.
            _small = new Font(Font.FontFamily, Font.Size - 0.75f);
            // Переписка — чуть крупнее обычного текста, как в мессенджерах.
            _viewFont = new Font(Font.FontFamily, 9.75f);
            _viewBold = new Font(Font.FontFamily, 8.25f, FontStyle.Bold);

            Text = "Helper — " + sess.Name + " (" + sess.Login + ")";
            Icon = Res.AppIcon;
            MinimumSize = new Size(620, 420);
            StartPosition = FormStartPosition.Manual;
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // The saved size is clipped to the primary screen's working area; for example, a saved
            // width of 1600 on a 1366-pixel-wide area becomes 1366.
            Size = new Size(Math.Min(s.W, work.Width), Math.Min(s.H, work.Height));
            // The saved position is reused only if the point 50 px right and 20 px down from it,
            // inside the title bar, lies in the primary working area. Negative coordinates, or a
            // window saved on another monitor, are centred on the primary screen instead.
            if (s.X >= 0 && s.Y >= 0 && work.Contains(new Point(s.X + 50, s.Y + 20)))
                Location = new Point(s.X, s.Y);
            else
                Location = new Point(work.Left + (work.Width - Width) / 2,
                                     work.Top + (work.Height - Height) / 2);
            if (s.Maximized) WindowState = FormWindowState.Maximized;

            // BuildUi and BuildTray must both run before the Load handler, because SetStatus
            // writes to _statusBtn, _trayStatus and _tray.
            BuildUi();
            BuildTray();

            _pollTimer = new Timer { Interval = PollMs };
            // Timer ticks arrive on the UI thread, so Poll's _polling check needs no locking.
            _pollTimer.Tick += delegate { Poll(); };
            _blinkTimer = new Timer { Interval = 500 };
            _blinkTimer.Tick += delegate { Blink(); };
            Load += delegate
            {
                // Set in Load, once the container has its real width. The value is clamped between
                // 150 and width−300; for example, a width of 900 and a saved 700 give 600. If the
                // setter throws for a value it rejects, the exception is swallowed and the default
                // splitter position stays.
                try { _split.SplitterDistance = Math.Max(150, Math.Min(_s.Split, _split.Width - 300)); } catch { }
                // Passes false because Poll is called explicitly two lines below.
                SetStatus(_status, false);
                ShowDialogView(null);
                // The first poll runs at once rather than after the first 2-second tick.
                Poll();
                _pollTimer.Start();
                _blinkTimer.Start();
            };
            Activated += delegate
            {
                // Окно стало активным — сообщение в выделенном диалоге считается прочитанным.
                if (_current != null && _current.Unread) { _current.Unread = false; _list.Invalidate(); }
            };
            // Сворачивание кнопкой в заголовке окна тоже уводит помощник в трей.
            Resize += delegate { if (WindowState == FormWindowState.Minimized) HideToTray(); };
            FormClosing += OnClosing;
        }

        // ------------------------------------------------------------------
        // Устройство окна
        // ------------------------------------------------------------------

        void BuildUi()
        {
            _tool = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(4, 2, 4, 2) };

            _statusBtn = new ToolStripDropDownButton { ToolTipText = "Статус оператора" };
            foreach (string a in new[] { "online", "away", "offline" })
            {
                // Each click handler captures its own copy of the status code.
                string code = a;
                ToolStripMenuItem mi = new ToolStripMenuItem(Res.StatusText(a), Res.Dot(Res.StatusColor(a), 16));
                mi.Click += delegate { SetStatus(code, true); };
                _statusBtn.DropDownItems.Add(mi);
            }
            _statusBtn.DropDownItems.Add(new ToolStripSeparator());
            _statusBtn.DropDownItems.Add(new ToolStripMenuItem("Онлайн — посетители видят чат; Перерыв — новые не назначаются;") { Enabled = false });
            _statusBtn.DropDownItems.Add(new ToolStripMenuItem("Офлайн — на сайте только форма обратной связи") { Enabled = false });
            _tool.Items.Add(_statusBtn);

            _tool.Items.Add(new ToolStripSeparator());
            _soundBtn = new ToolStripButton("Звук") { CheckOnClick = true, Checked = _s.Sound,
                                                      ToolTipText = "Звук при новом сообщении" };
            // The sound setting is written to disk immediately on every toggle.
            _soundBtn.CheckedChanged += delegate { _s.Sound = _soundBtn.Checked; _s.Save(); };
            _tool.Items.Add(_soundBtn);

            // Внешний вид чата — настройки владельца, их редактируют в кабинете.
            if (_sess.IsOwner)
            {
                _tool.Items.Add(new ToolStripSeparator());
                ToolStripButton look = new ToolStripButton("Личный кабинет");
                look.ToolTipText = "Настройки виджета на сайте";
                look.Click += delegate { Res.OpenUrl(_api.Server + "/my/appearance.php"); };
                _tool.Items.Add(look);
            }

            // Пользователь и выход — без акцента, справа вверху.
            ToolStripDropDownButton user = new ToolStripDropDownButton(_sess.Login);
            user.Alignment = ToolStripItemAlignment.Right;
            ToolStripMenuItem switchItem = new ToolStripMenuItem("Сменить аккаунт");
            // The flag is set before ExitApp, so it is already true when closing starts.
            switchItem.Click += delegate { ChangeAccount = true; ExitApp(); };
            ToolStripMenuItem exitItem = new ToolStripMenuItem("Выход");
            exitItem.Click += delegate { ExitApp(); };
            user.DropDownItems.Add(switchItem);
            user.DropDownItems.Add(new ToolStripSeparator());
            user.DropDownItems.Add(exitItem);
            _tool.Items.Add(user);

            _statusBar = new StatusStrip { SizingGrip = true };
            _conn = new ToolStripStatusLabel("Подключение...") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            _statusBar.Items.Add(_conn);

            // Диалоги слева, переписка справа.
            _split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                FixedPanel = FixedPanel.Panel1,
                BorderStyle = BorderStyle.None,
            };
            // Panel1 is fixed, so resizing the window gives the extra width to the chat side.
            _split.Panel1MinSize = 140;
            // Only stored in settings here; it reaches disk with the next Save, from SaveGeometry
            // or SetStatus.
            _split.SplitterMoved += delegate { _s.Split = _split.SplitterDistance; };

            // Owner-drawn rows 30 px high, painted by DrawDialogItem.
            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 30,
                IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle,
            };
            _list.DrawItem += DrawDialogItem;
            _list.MouseUp += ListMouseUp;
            _list.SelectedIndexChanged += delegate
            {
                Dialog d = _list.SelectedItem as Dialog;
                // ShowDialogView runs only when the selection actually changes dialog. Reselecting
                // the current dialog does not re-render it or overwrite its draft.
                if (!ReferenceEquals(d, _current)) ShowDialogView(d);
            };
            ContextMenuStrip cm = new ContextMenuStrip();
            ToolStripMenuItem miClose = new ToolStripMenuItem("Закрыть диалог");
            // Acts on the selected row; ListMouseUp selects the row under a right click.
            miClose.Click += delegate { if (_list.SelectedItem != null) CloseDialog((Dialog)_list.SelectedItem); };
            ToolStripMenuItem miClear = new ToolStripMenuItem("Закрыть диалоги с ушедшими посетителями");
            miClear.Click += delegate { CloseGone(); };
            cm.Items.Add(miClose);
            cm.Items.Add(miClear);
            _list.ContextMenuStrip = cm;

            Label lblList = new Label { Dock = DockStyle.Top, Height = 24, Text = "  Диалоги", TextAlign = ContentAlignment.MiddleLeft,
                                        Font = _bold, BackColor = Color.FromArgb(232, 236, 241) };
            // The Fill list is added before the Top label, so the label takes its strip first and
            // the list fills the rest. The same order is used for the panels below.
            _split.Panel1.Controls.Add(_list);
            _split.Panel1.Controls.Add(lblList);

            _chatPanel = new Panel { Dock = DockStyle.Fill };

            // Переписка в тонкой рамке: так ясно видно, где она кончается.
            _view = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                Font = _viewFont,
                DetectUrls = true,
                HideSelection = false,
                ScrollBars = RichTextBoxScrollBars.Vertical,
            };
            _view.BackColor = Color.White;
            // Links that DetectUrls finds in message text are opened through Res.OpenUrl.
            _view.LinkClicked += delegate(object sender, LinkClickedEventArgs e) { Res.OpenUrl(e.LinkText); };
            // The 1 px padding lets this panel's grey colour show as a thin frame around the white
            // inner panel.
            Panel border = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1),
                                       BackColor = Color.FromArgb(190, 198, 208) };
            Panel viewInner = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 6, 4, 6), BackColor = Color.White };
            viewInner.Controls.Add(_view);
            border.Controls.Add(viewInner);

            _headPanel = new Panel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(6, 4, 6, 4) };
            _visitor = new Label { Location = new Point(6, 5), AutoSize = true,
                                   Font = new Font(Font.FontFamily, 10f, FontStyle.Bold) };
            _page = new LinkLabel { Location = new Point(7, 25), AutoSize = true };
            _page.LinkClicked += delegate
            {
                // Does nothing when no dialog is shown or its page URL is empty.
                if (_current != null && _current.Url.Length > 0) Res.OpenUrl(_current.Url);
            };
            _headPanel.Controls.Add(_visitor);
            _headPanel.Controls.Add(_page);

            _inputPanel = new Panel { Dock = DockStyle.Bottom, Height = 78, Padding = new Padding(0, 6, 0, 0) };
            _input = new TextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = _viewFont,
            };
            _input.KeyDown += InputKeyDown;
            // Docked right after the Fill text box has been added, so the button sits at the far
            // right with the gap panel between them.
            _send = new Button { Text = "Отправить", Dock = DockStyle.Right, Width = 96 };
            _send.Click += delegate { Send(); };
            Panel gap = new Panel { Dock = DockStyle.Right, Width = 6 };
            _inputPanel.Controls.Add(_input);
            _inputPanel.Controls.Add(gap);
            _inputPanel.Controls.Add(_send);

            Label hint = new Label { Dock = DockStyle.Bottom, Height = 16, Text = "Enter — отправить, Ctrl+Enter — новая строка",
                                     ForeColor = SystemColors.GrayText, Font = _small };

            _chatPanel.Controls.Add(border);
            _chatPanel.Controls.Add(_headPanel);
            _chatPanel.Controls.Add(_inputPanel);
            _chatPanel.Controls.Add(hint);

            // Fills the same area as _chatPanel. ShowDialogView makes exactly one of the two
            // visible.
            _emptyPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            Label hintEmpty = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                                          ForeColor = SystemColors.GrayText,
                                          Text = "Когда посетитель напишет в чат на сайте,\r\nдиалог появится в списке слева." };
            _emptyPanel.Controls.Add(hintEmpty);

            Panel rightPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 4) };
            rightPanel.Controls.Add(_chatPanel);
            rightPanel.Controls.Add(_emptyPanel);

            _split.Panel2.Controls.Add(rightPanel);

            Controls.Add(_split);
            Controls.Add(_tool);
            Controls.Add(_statusBar);
        }

        void BuildTray()
        {
            ContextMenuStrip cm = new ContextMenuStrip();
            // Bold marks this as the tray menu's main item, the same action as a left click on the
            // icon.
            ToolStripMenuItem show = new ToolStripMenuItem("Открыть Helper", null, delegate { ShowFromTray(); });
            show.Font = _bold;
            cm.Items.Add(show);
            cm.Items.Add(new ToolStripSeparator());
            _trayStatus = new ToolStripMenuItem[3];
            string[] codes = { "online", "away", "offline" };
            for (int i = 0; i < 3; i++)
            {
                string code = codes[i];
                _trayStatus[i] = new ToolStripMenuItem(Res.StatusText(code), Res.Dot(Res.StatusColor(code), 16));
                _trayStatus[i].Click += delegate { SetStatus(code, true); };
                cm.Items.Add(_trayStatus[i]);
            }
            cm.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem ext = new ToolStripMenuItem("Выход"); ext.Click += delegate { ExitApp(); };
            cm.Items.Add(ext);

            _tray = new NotifyIcon
            {
                ContextMenuStrip = cm,
                Text = "Helper",
                Visible = true,
                Icon = Res.TrayIcon(_status),
            };
            // Only the left button opens the window; the right button opens the context menu.
            _tray.MouseClick += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ShowFromTray();
            };
            _tray.BalloonTipClicked += delegate
            {
                ShowFromTray();
                Dialog d;
                // The dialog may have been closed since the balloon appeared, so it is looked up
                // again by id.
                if (_dialogs.TryGetValue(_balloonDialog, out d)) SelectDialog(d);
            };
        }

        void HideToTray()
        {
            Hide();
            // The explanatory balloon is shown only once, and the flag is saved so it stays
            // shown-once across runs.
            if (!_s.TrayHintShown)
            {
                _s.TrayHintShown = true;
                _s.Save();
                _tray.ShowBalloonTip(4000, "Helper работает",
                    "Программа свёрнута в трей и продолжает принимать сообщения. Чтобы выйти, нажмите правой кнопкой на значок.",
                    ToolTipIcon.Info);
            }
        }

        void ShowFromTray()
        {
            Show();
            // Restores to maximized or normal according to _s.Maximized, which is updated only in
            // SaveGeometry.
            if (WindowState == FormWindowState.Minimized) WindowState = _s.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close while not exiting is cancelled. Closes from ExitApp, Windows
            // shutdown or other reasons fall through to the real shutdown.
            if (!_exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            SaveGeometry();
            _pollTimer.Stop();
            _blinkTimer.Stop();
            _tray.Visible = false;
            _tray.Dispose();
            // Unlike the other server calls, this one runs on the UI thread. Any exception is
            // ignored so exit still completes.
            try { _api.Call(3000, "logout"); } catch { }
        }

        void ExitApp()
        {
            _exiting = true;
            Close();
        }

        void SaveGeometry()
        {
            _s.Maximized = WindowState == FormWindowState.Maximized;
            // Bounds are stored only in the normal, visible state; while the window is maximized,
            // minimized or hidden, the previously saved bounds are kept.
            if (WindowState == FormWindowState.Normal && Visible)
            {
                _s.X = Left; _s.Y = Top; _s.W = Width; _s.H = Height;
            }
            _s.Status = _status;
            _s.Save();
        }

        /// <summary>
        /// Updates the toolbar button, the tray menu checks, the tray icon and the saved setting
        /// together. With pollNow, the server learns the new status right away, unless a poll is
        /// already running; then it goes out with the next tick.
        /// </summary>
        void SetStatus(string status, bool pollNow)
        {
            _status = status;
            _statusBtn.Text = Res.StatusText(status);
            _statusBtn.Image = Res.Dot(Res.StatusColor(status), 16);
            string[] codes = { "online", "away", "offline" };
            for (int i = 0; i < 3; i++) _trayStatus[i].Checked = codes[i] == status;
            Icon old = _tray.Icon;
            _tray.Icon = Res.TrayIcon(status);
            // The replaced tray icon is disposed unless it is the shared Res.AppIcon.
            if (old != null && !ReferenceEquals(old, Res.AppIcon)) old.Dispose();
            _tray.Text = "Helper — " + Res.StatusText(status);
            _s.Status = status;
            _s.Save();
            if (pollNow) Poll();
        }

        // ------------------------------------------------------------------
        // Связь с сервером
        // ------------------------------------------------------------------

        // Опрос идёт в фоновом потоке, чтобы не вешать интерфейс. Перекрывать
        // запросы нельзя, при обрыве запросы начали бы идти друг за другом.
        void Poll()
        {
            if (_polling) return;
            _polling = true;
            // Status and since are copied on the UI thread before queuing, so the worker reads no
            // field that might change while it runs.
            string status = _status;
            int since = _since;
            ThreadPool.QueueUserWorkItem(delegate
            {
                JObj r = null; Exception err = null;
                try { r = _api.Call("poll", "status", status, "since", since.ToString()); }
                catch (Exception e) { err = e; }
                UI(delegate
                {
                    // _polling is cleared only after the result is dispatched on the UI thread, so
                    // the next poll cannot start before this result is applied.
                    _polling = false;
                    if (err != null) PollFailed(err); else PollDone(r);
                });
            });
        }

        /// <summary>
        /// BeginInvoke queues the delegate without waiting. The InvalidOperationException it throws
        /// when the window handle is gone during shutdown is swallowed, dropping the callback.
        /// </summary>
        void UI(MethodInvoker m)
        {
            try { if (!IsDisposed) BeginInvoke(m); }
            catch (InvalidOperationException) { }
        }

        void PollFailed(Exception ex)
        {
            ApiException ae = ex as ApiException;
            // An "auth" error stops polling for good. The window is shown with an explanation,
            // then the form exits with ChangeAccount set.
            if (ae != null && ae.Code == "auth")
            {
                _pollTimer.Stop();
                ShowFromTray();
                MessageBox.Show(this, ae.Message + "\n\nВозможно, под этим логином вошли на другом компьютере.",
                                "Helper", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                ChangeAccount = true;
                ExitApp();
                return;
            }
            _failures++;
            _conn.Text = "Нет связи с сервером: " + Api.Describe(ex) + " Повторяем...";
            _conn.ForeColor = Color.FromArgb(180, 40, 30);
            // Fires exactly on the third consecutive failure, not on every failure after it.
            if (_failures == 3)
                _tray.ShowBalloonTip(4000, "Helper: нет связи",
                    "Не удаётся связаться с сервером. Сообщения посетителей не приходят.",
                    ToolTipIcon.Warning);
        }

        /// <summary>
        /// Applies one poll response in three steps: add or update listed dialogs, remove unlisted
        /// ones, then add new messages. Order matters: messages for a dialog are kept only if that
        /// dialog is already in _dialogs.
        /// </summary>
        void PollDone(JObj r)
        {
            _failures = 0;
            _conn.ForeColor = SystemColors.ControlText;
            _conn.Text = "Подключено к " + _api.Server.Replace("http://", "").Replace("https://", "")
                         + (_sess.Org.Length > 0 ? " — " + _sess.Org : "") + ".  Статус: " + Res.StatusText(_status);
            bool firstPoll = _firstPoll;
            _firstPoll = false;

            HashSet<int> seen = new HashSet<int>();
            bool listChanged = false;
            foreach (JObj dv in r.Arr("dialogs"))
            {
                int id = dv.Int("id");
                seen.Add(id);
                // An id in _closing is still counted as seen, so it survives the IntersectWith
                // below, but it is not re-added to the list.
                if (_closing.Contains(id)) continue; // закрываем у себя, пока сервер не подтвердил
                Dialog d;
                if (!_dialogs.TryGetValue(id, out d))
                {
                    d = new Dialog();
                    d.Id = id;
                    // Dialogs appearing after the first poll are new; LoadHistory notifies for
                    // them once their history arrives.
                    d.IsNew = !firstPoll;
                    _dialogs.Add(id, d);
                    _list.Items.Add(d);
                    listChanged = true;
                    LoadHistory(d);
                }
                bool wasOnline = d.Online;
                string oldUrl = d.Url;
                d.Update(dv);
                // A change in online state changes the row's dot and text colour, so the list must
                // be repainted.
                if (wasOnline != d.Online) listChanged = true;
                // The header is redrawn only for the shown dialog, and only when its URL or online
                // state changed.
                if (ReferenceEquals(d, _current) && (oldUrl != d.Url || wasOnline != d.Online)) UpdateHeader();
            }
            // Диалоги, которых больше нет в ответе сервера, убираем из списка.
            foreach (Dialog d in new List<Dialog>(_dialogs.Values))
            {
                if (!seen.Contains(d.Id)) RemoveDialog(d);
            }
            _closing.IntersectWith(seen);

            // A message is skipped when its dialog is unknown or when Add returns false.
            foreach (JObj mv in r.Arr("msgs"))
            {
                Msg m = Msg.From(mv);
                Dialog d;
                if (!_dialogs.TryGetValue(m.DialogId, out d)) continue; // диалог ещё не пришёл в списке, догоним по истории
                if (!d.Add(m)) continue;
                listChanged = true;
                if (ReferenceEquals(d, _current)) RenderNew(d);
                // Only visitor messages notify, and only after history has loaded; before that,
                // LoadHistory decides about notifying itself.
                if (m.Author == "v" && d.HistoryLoaded) Notify(d, m);
            }

            // The cursor never moves back; for example, a "last" of 120 when _since is 150 leaves
            // 150.
            if (r.Int("last") > _since) _since = r.Int("last");
            if (listChanged) _list.Invalidate();

            // When nothing is shown, the first dialog is selected automatically.
            if (_current == null && _list.Items.Count > 0 && _list.SelectedIndex < 0)
                _list.SelectedIndex = 0;
        }

        void LoadHistory(Dialog d)
        {
            // Stops a second history request for the same dialog while one is running.
            if (d.HistoryLoading) return;
            d.HistoryLoading = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                JObj r = null;
                // Any failure leaves r null, which triggers the retry below.
                try { r = _api.Call("history", "dialog", d.Id.ToString()); }
                catch { }
                UI(delegate
                {
                    d.HistoryLoading = false;
                    if (r == null)
                    {
                        // Не беда: сообщения всё ещё приходят через poll, а историю догоним позже.
                        Timer t = new Timer { Interval = 3000 };
                        t.Tick += delegate { t.Stop(); t.Dispose(); if (_dialogs.ContainsKey(d.Id)) LoadHistory(d); };
                        t.Start();
                        return;
                    }
                    // History is merged through Add, so messages the poll already delivered are
                    // not duplicated.
                    foreach (JObj mv in r.Arr("msgs")) d.Add(Msg.From(mv));
                    d.HistoryLoaded = true;
                    // A new dialog whose last message is from the visitor raises a full
                    // notification. An older dialog in that state is only marked unread, unless it
                    // is the one shown, with no sound or balloon.
                    if (d.IsNew && d.LastFromVisitor) Notify(d, d.Last);
                    else if (!d.IsNew && d.LastFromVisitor) d.Unread = !ReferenceEquals(d, _current);
                    d.IsNew = false;
                    // A full redraw, because history ids can fall below those already rendered.
                    if (ReferenceEquals(d, _current)) RenderAll(d);
                    _list.Invalidate();
                });
            });
        }

        // Сообщение пришло в диалог: мигание, звук, подпись к значку в трее,
        // если окно сейчас не на виду у оператора.
        void Notify(Dialog d, Msg m)
        {
            // The operator is watching only if the window is visible, not minimized and active.
            bool watching = Visible && WindowState != FormWindowState.Minimized && Form.ActiveForm == this;
            // The shown dialog is marked unread too when the operator is not watching; the
            // Activated handler clears it later.
            if (!ReferenceEquals(d, _current) || !watching) { d.Unread = true; _list.Invalidate(); }
            if (_s.Sound) Res.Ding();
            if (!watching)
            {
                string body = m.Text.Replace("\n", " ");
                // Long text is cut to 120 characters; for example, 200 characters become the first
                // 117 plus "...".
                if (body.Length > 120) body = body.Substring(0, 117) + "...";
                _balloonDialog = d.Id;
                _tray.ShowBalloonTip(5000, "Новое сообщение с сайта: " + d.DisplayName, body, ToolTipIcon.Info);
                if (Visible) Res.Flash(this);
            }
            // With no dialog shown, the one that just received a message is opened.
            if (_current == null) SelectDialog(d);
        }

        void Blink()
        {
            // The phase flips on every tick; the list is repainted only when some dialog is
            // unread, and a single Invalidate is enough.
            _blinkOn = !_blinkOn;
            foreach (Dialog d in _dialogs.Values)
            {
                if (d.Unread) { _list.Invalidate(); return; }
            }
        }

        // ------------------------------------------------------------------
        // Список диалогов
        // ------------------------------------------------------------------

        void DrawDialogItem(object sender, DrawItemEventArgs e)
        {
            // Guards against index −1, which can be passed when the list is empty.
            if (e.Index < 0 || e.Index >= _list.Items.Count) return;
            Dialog d = (Dialog)_list.Items[e.Index];
            Graphics g = e.Graphics;
            Rectangle r = e.Bounds;
            bool selected = (e.State & DrawItemState.Selected) != 0;

            Color back = Color.White;
            // Unread outranks selected: an unread row blinks orange even while selected, and only
            // the brand bar on the left shows the selection.
            if (d.Unread && _blinkOn) back = Color.FromArgb(255, 166, 48);
            else if (d.Unread) back = Color.FromArgb(255, 222, 170);
            else if (selected) back = Color.FromArgb(220, 232, 247);
            using (SolidBrush bb = new SolidBrush(back)) g.FillRectangle(bb, r);
            if (selected)
            {
                using (SolidBrush bar = new SolidBrush(Res.Brand)) g.FillRectangle(bar, r.Left, r.Top, 3, r.Height);
            }
            using (Pen p = new Pen(Color.FromArgb(230, 233, 237)))
                g.DrawLine(p, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);

            // Точка посетителя на сайте: зелёная или серая.
            using (SolidBrush pb = new SolidBrush(d.Online ? Res.Online : Color.FromArgb(190, 190, 190)))
                g.FillEllipse(pb, r.Left + 10, r.Top + (r.Height - 8) / 2, 8, 8);

            Font f = d.LastFromVisitor ? _bold : _normal;
            Color fc = d.Online ? Color.FromArgb(29, 38, 48) : Color.FromArgb(140, 140, 140);
            // The name area leaves 24 px on the left for the dot and 22 px on the right for the
            // close mark.
            Rectangle nameRect = new Rectangle(r.Left + 24, r.Top, r.Width - 24 - 22, r.Height);
            TextRenderer.DrawText(g, d.DisplayName, f, nameRect, fc,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            // The "×" is drawn in the last 20 px of the row; ListMouseUp treats the last 22 px as
            // the close area.
            TextRenderer.DrawText(g, "×", _normal, new Rectangle(r.Right - 20, r.Top, 16, r.Height),
                Color.FromArgb(150, 150, 150), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        void ListMouseUp(object sender, MouseEventArgs e)
        {
            int i = _list.IndexFromPoint(e.Location);
            if (i < 0) return;
            // A right click selects the row under the pointer, so the context menu items act on
            // it.
            if (e.Button == MouseButtons.Right) { _list.SelectedIndex = i; return; }
            Rectangle r = _list.GetItemRectangle(i);
            // A left click within 22 px of the row's right edge closes that dialog.
            if (e.Button == MouseButtons.Left && e.X >= r.Right - 22)
                CloseDialog((Dialog)_list.Items[i]);
        }

        void SelectDialog(Dialog d)
        {
            int i = _list.Items.IndexOf(d);
            if (i >= 0) _list.SelectedIndex = i;
        }

        void CloseDialog(Dialog d)
        {
            // The id is marked as closing before any request, so polls still listing the dialog do
            // not bring it back. If the server keeps listing it, it stays hidden.
            _closing.Add(d.Id);
            RemoveDialog(d);
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Fire-and-forget: the result is not sent back to the UI thread, and any error is
                // ignored.
                try { _api.Call("close", "dialog", d.Id.ToString()); } catch { }
            });
        }

        void CloseGone()
        {
            // Iterates over a copy because CloseDialog removes dialogs from _dialogs.
            foreach (Dialog d in new List<Dialog>(_dialogs.Values))
                if (!d.Online) CloseDialog(d);
        }

        void RemoveDialog(Dialog d)
        {
            int i = _list.Items.IndexOf(d);
            _dialogs.Remove(d.Id);
            if (i >= 0) _list.Items.RemoveAt(i);
            if (ReferenceEquals(_current, d))
            {
                // _current is cleared before the new selection, so ShowDialogView does not store
                // the input text as the removed dialog's draft.
                _current = null;
                // Selects the neighbour at the same position; for example, removing index 2 from
                // three items leaves two, and Min(2, 1) selects index 1.
                if (_list.Items.Count > 0) _list.SelectedIndex = Math.Min(i, _list.Items.Count - 1);
                else ShowDialogView(null);
            }
        }

        void ShowDialogView(Dialog d)
        {
            // The outgoing dialog keeps whatever was typed as its draft, and it is restored when
            // that dialog is shown again.
            if (_current != null) _current.Draft = _input.Text;
            _current = d;
            _chatPanel.Visible = d != null;
            _emptyPanel.Visible = d == null;
            if (d == null) return;
            d.Unread = false;
            _input.Text = d.Draft;
            // Puts the caret after the restored draft.
            _input.SelectionStart = _input.TextLength;
            UpdateHeader();
            RenderAll(d);
            _list.Invalidate();
            if (Visible) _input.Focus();
        }

        void UpdateHeader()
        {
            Dialog d = _current;
            if (d == null) return;
            _visitor.Text = d.DisplayName + (d.Online ? "" : "   (ушёл с сайта)");
            _visitor.ForeColor = d.Online ? Color.FromArgb(29, 38, 48) : Color.Gray;
            string url = d.Title.Length > 0 ? d.Title + " — " + d.Url : d.Url;
            // A URL over 110 characters is cut to 107 plus "...".
            if (url.Length > 110) url = url.Substring(0, 107) + "...";
            _page.Text = url.Length > 0 ? "Страница: " + url : "Страница неизвестна";
            // The link starts at 10, the length of the "Страница: " prefix, and spans the
            // (possibly shortened) URL.
            _page.LinkArea = url.Length > 0 ? new LinkArea(10, url.Length) : new LinkArea(0, 0);
        }

        void RenderAll(Dialog d)
        {
            _view.SuspendLayout();
            _view.Clear();
            // The rendering counters are reset together with the cleared text so RenderNew's check
            // starts from zero.
            d.RenderedMaxId = 0;
            d.RenderedCount = 0;
            // Messages are appended in the order d.Msgs enumerates them.
            foreach (Msg m in d.Msgs.Values) AppendMsg(d, m);
            ScrollDown();
            _view.ResumeLayout();
        }

        void RenderNew(Dialog d)
        {
            // Если среди уже показанных идентификаторов появились новые
            // (например, догрузилась история), проще перерисовать всё.
            int inOrder = 0;
            // Counts stored ids not above the highest rendered id. For example, with ids 5 and 7
            // rendered (max 7, count 2) and history adding 6, the count is 3, not 2, so everything
            // is redrawn.
            foreach (int id in d.Msgs.Keys) if (id <= d.RenderedMaxId) inOrder++;
            if (inOrder != d.RenderedCount)
            {
                RenderAll(d);
                return;
            }
            foreach (Msg m in d.Msgs.Values)
                if (m.Id > d.RenderedMaxId) AppendMsg(d, m);
            ScrollDown();
        }

        void AppendMsg(Dialog d, Msg m)
        {
            bool fromVisitor = m.Author == "v";
            string author = fromVisitor ? d.DisplayName : (m.Name.Length > 0 ? m.Name : "Оператор");
            DateTime t = m.Time;
            // Today's messages show only the time; older ones also show the date.
            string when = t.Date == DateTime.Today ? t.ToString("HH:mm:ss") : t.ToString("dd.MM.yyyy HH:mm");
            // Every message after the first starts with an empty line.
            if (_view.TextLength > 0) Write("\n", _viewFont, Color.Black);
            Write(author, _viewBold, fromVisitor ? Color.FromArgb(156, 76, 143) : Color.FromArgb(78, 140, 52));
            Write("   " + when + "\n", _small, Color.FromArgb(160, 160, 160));
            // CRLF becomes a single \n, the same line break written everywhere else in the view.
            Write(m.Text.Replace("\r\n", "\n") + "\n", _viewFont, Color.FromArgb(40, 40, 40));
            if (m.Id > d.RenderedMaxId) d.RenderedMaxId = m.Id;
            d.RenderedCount++;
        }

        void Write(string text, Font font, Color color)
        {
            // Moves the caret to the end with nothing selected, so the font and colour apply only
            // to the appended text.
            _view.SelectionStart = _view.TextLength;
            _view.SelectionLength = 0;
            _view.SelectionFont = font;
            _view.SelectionColor = color;
            _view.AppendText(text);
        }

        void ScrollDown()
        {
            _view.SelectionStart = _view.TextLength;
            _view.SelectionLength = 0;
            _view.ScrollToCaret();
        }

        // ------------------------------------------------------------------
        // Отправка
        // ------------------------------------------------------------------

        // Enter отправляет сообщение, Ctrl+Enter вставляет перевод строки.
        void InputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return && e.Control)
            {
                // Ctrl+Enter replaces any selection with CRLF and puts the caret after those two
                // characters.
                int at = _input.SelectionStart;
                _input.SelectedText = "\r\n";
                _input.SelectionStart = at + 2;
                e.SuppressKeyPress = true;
                return;
            }
            // Shift+Enter is left to the multiline box, which inserts a line break; plain Enter
            // sends.
            if (e.KeyCode == Keys.Return && !e.Shift)
            {
                e.SuppressKeyPress = true;
                Send();
            }
        }

        void Send()
        {
            Dialog d = _current;
            if (d == null) return;
            // Surrounding whitespace is trimmed, and a blank message is not sent.
            string text = _input.Text.Trim();
            if (text.Length == 0) return;
            // The box is cleared before the request, so the operator can keep typing.
            _input.Clear();
            d.Draft = "";
            ThreadPool.QueueUserWorkItem(delegate
            {
                JObj r = null; Exception err = null;
                try { r = _api.Call("send", "dialog", d.Id.ToString(), "text", text); }
                catch (Exception e) { err = e; }
                UI(delegate
                {
                    if (err != null)
                    {
                        _conn.Text = "Сообщение не отправлено: " + Api.Describe(err);
                        _conn.ForeColor = Color.FromArgb(180, 40, 30);
                        // On failure, the text goes back into the box only if this dialog is still
                        // shown and the box is empty; otherwise it is stored as the dialog's
                        // draft.
                        if (ReferenceEquals(d, _current) && _input.TextLength == 0)
                        {
                            _input.Text = text;
                            _input.SelectionStart = _input.TextLength;
                        }
                        else d.Draft = text;
                        return;
                    }
                    Msg m = Msg.From(r.Obj("msg"));
                    // Add returns false if a poll has already delivered this message, and then
                    // nothing is re-rendered.
                    if (d.Add(m) && ReferenceEquals(d, _current)) RenderNew(d);
                    _list.Invalidate();
                });
            });
        }

        protected override void Dispose(bool disposing)
        {
            // Frees the timers and the four fonts created in the constructor.
            if (disposing)
            {
                if (_pollTimer != null) _pollTimer.Dispose();
                if (_blinkTimer != null) _blinkTimer.Dispose();
                if (_bold != null) _bold.Dispose();
                if (_small != null) _small.Dispose();
                if (_viewFont != null) _viewFont.Dispose();
                if (_viewBold != null) _viewBold.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
