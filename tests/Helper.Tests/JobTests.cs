using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ChatServer;
using Helper;
using Xunit;

namespace Helper.Tests
{
    // Задачи из shared/JOBS.md: окна программы против стенда чат-сайта, как их соединяет Program.Main.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The operator list comes from operators.txt next to the test assembly; the "owner" and
        /// "ivan" accounts used below must be in it.
        /// </summary>
        readonly Server _site = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "operators.txt"));
        /// <summary>
        /// The Ui.FreePort call in this initializer also runs Ui's static constructor. That points
        /// XDG_CONFIG_HOME at the temp folder before any Settings are loaded or saved. The URL has
        /// no trailing slash; Start adds one because HttpListener prefixes must end with "/".
        /// </summary>
        readonly string _url = "http://127.0.0.1:" + Ui.FreePort();
        readonly Settings _st;

        public JobTests()
        {
            _site.Start(_url + "/");
            _st = new Settings { Server = _url };
        }

        public void Dispose()
        {
            // The forms are copied into a list first, because disposing a form removes it from
            // OpenForms and would break the enumeration.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            _site.Stop();
        }

        LoginForm ShowLogin()
        {
            // Show, not ShowDialog, so the test keeps control and drives the form through Ui.Wait.
            LoginForm lf = new LoginForm(_st, false, null);
            lf.Show();
            return lf;
        }

        static void Enter(LoginForm lf, string login, string password)
        {
            // This relies on Ui.All returning controls in tree order, with the login box found
            // before the password box.
            List<TextBox> boxes = Ui.All<TextBox>(lf);
            boxes[0].Text = login;
            boxes[1].Text = password;
            Ui.Find<Button>(lf, "Вход").PerformClick();
        }

        MainForm SignIn(LoginForm lf, string login, string password)
        {
            Enter(lf, login, password);
            Ui.Wait(() => lf.Result != null, "входа");
            // MainForm is built from the login result once LoginForm has set it.
            MainForm mf = new MainForm(_st, lf.Result);
            mf.Show();
            // The method returns only after the status strip reads "Подключено", so every test
            // starts with the window connected to the stand.
            Ui.Wait(() => Status(mf).StartsWith("Подключено"), "первого опроса");
            return mf;
        }

        MainForm SignIn()
        {
            return SignIn(ShowLogin(), "owner", "owner123");
        }

        static string Status(MainForm mf) { return Ui.All<StatusStrip>(mf)[0].Items[0].Text; }
        /// <summary>
        /// StatusStrip derives from ToolStrip, so it is excluded to get the toolbar.
        /// </summary>
        static ToolStrip Tool(MainForm mf) { return Ui.All<ToolStrip>(mf).Find(t => !(t is StatusStrip)); }
        static ListBox List(MainForm mf) { return Ui.All<ListBox>(mf)[0]; }
        static string View(MainForm mf) { return Ui.All<RichTextBox>(mf)[0].Text; }

        // Новый посетитель каждый раз: ответ показывает, есть ли онлайн-оператор.
        string NewVisitorSays()
        {
            // A fresh Guid as vid never matches an existing chat. The stand therefore answers
            // error "offline" when no operator of the account is online. Otherwise it answers ok
            // without an error key, and Str gives "".
            return Ui.Visitor(_url, "say", Guid.NewGuid().ToString("N"), "Есть кто?").Str("error");
        }

        [Fact]
        public void Start_SignInDialogSignsInWithSavedSettings()
        {
            _st.Login = "owner";
            _st.Password = "owner123";
            _st.AutoLogin = true;
            _st.Save();
            // The child process inherits XDG_CONFIG_HOME and so reads the settings just saved.
            // Success is only visible from the stand: a new visitor gets no error once the
            // auto-login has gone through.
            Process p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(LoginForm).Assembly.Location + "\"") { UseShellExecute = false });
            try { Ui.Wait(() => NewVisitorSays() == "", "оператора онлайн"); }
            finally { p.Kill(); }
        }

        [Fact]
        public void SignIn_OpensMainWindowAndKeepsChoices()
        {
            LoginForm lf = ShowLogin();
            Ui.Find<CheckBox>(lf, "Входить автоматически").Checked = true;
            MainForm mf = SignIn(lf, "owner", "owner123");
            // The title is built from the name and login the stand returned at login.
            Assert.Equal("Helper — Анна Владелец (owner)", mf.Text);
            Settings saved = Settings.Load();
            Assert.Equal("owner", saved.Login);
            Assert.Equal("owner123", saved.Password);
            Assert.True(saved.AutoLogin);
        }

        [Fact]
        public void SignIn_RefusesEmptyFieldsAndWrongPassword()
        {
            LoginForm lf = ShowLogin();
            Enter(lf, "owner", "");
            // No Wait is needed here, so the empty password is refused in the form before any
            // request is sent.
            Assert.NotNull(Ui.Find<Label>(lf, "Введите логин и пароль."));
            Enter(lf, "owner", "wrong");
            // The label text is the stand's own error text, shown unchanged.
            Ui.Wait(() => Ui.Find<Label>(lf, "Неверный логин или пароль.") != null, "ошибки сервера");
            Assert.Null(lf.Result);
        }

        [Fact]
        public void ConnectionSettings_NormaliseAndPutBackDefault()
        {
            LoginForm lf = ShowLogin();
            // The handler is armed before the click because the settings dialog is modal. The
            // timer then fires inside that dialog's message loop.
            Ui.Answer("Параметры соединения", delegate (Form f)
            {
                Ui.All<TextBox>(f)[0].Text = " 127.0.0.1:9/ ";
                Ui.Find<Button>(f, "OK").PerformClick();
            });
            Ui.Click(Ui.Find<LinkLabel>(lf, "Параметры соединения"));
            Ui.Wait(() => Settings.Load().Server == "http://127.0.0.1:9", "нормализованного адреса");
            Ui.Answer("Параметры соединения", delegate (Form f)
            {
                Ui.Click(Ui.Find<LinkLabel>(f, "По умолчанию"));
                // This Wait runs inside the timer callback and keeps pumping the modal dialog's
                // messages.
                Ui.Wait(() => Ui.All<TextBox>(f)[0].Text == Settings.DefaultServer, "адреса по умолчанию");
                Ui.Find<Button>(f, "OK").PerformClick();
            });
            Ui.Click(Ui.Find<LinkLabel>(lf, "Параметры соединения"));
            Ui.Wait(() => Settings.Load().Server == Settings.DefaultServer, "сохранения адреса по умолчанию");
        }

        [Fact]
        public void RegistrationLink_OpensAddress()
        {
            LoginForm lf = ShowLogin();
            bool told = false;
            // Mono не открывает адрес браузером, и Res.OpenUrl говорит об этом окном с адресом.
            Ui.Answer("Helper", delegate (Form f) { told = true; f.Close(); });
            Ui.Click(Ui.Find<LinkLabel>(lf, "У вас нет аккаунта?"));
            Ui.Wait(() => told, "попытки открыть страницу регистрации");
        }

        [Fact]
        public void VisitorMessages_AppearInDialog()
        {
            MainForm mf = SignIn();
            // Ui.Visitor always sends the cart page URL and the title "Корзина", which the dialog
            // header shows below.
            Ui.Visitor(_url, "say", "42", "Есть доставка?");
            Ui.Wait(() => View(mf).Contains("Есть доставка?"), "сообщения посетителя");
            Assert.Equal("Клиент 42", List(mf).Items[0].ToString());
            Assert.NotNull(Ui.Find<LinkLabel>(mf, "Страница: Корзина — http://shop.example/cart"));
            Ui.Visitor(_url, "say", "42", "Алло?");
            Ui.Wait(() => View(mf).Contains("Алло?"), "нового сообщения");
            // "leave" only sets the chat's Online flag to false on the stand; the chat stays open.
            Ui.Visitor(_url, "leave", "42", "");
            Ui.Wait(() => Ui.Find<Label>(mf, "Клиент 42   (ушёл с сайта)") != null, "ухода посетителя");
            Ui.Visitor(_url, "say", "43", "Здравствуйте");
            // The second dialog is not selected, so its new message leaves it marked Unread.
            Ui.Wait(() => List(mf).Items.Count == 2 && ((Dialog)List(mf).Items[1]).Unread, "непрочитанного второго диалога");
        }

        [Fact]
        public void Reply_ReachesVisitorAndDraftStaysWithDialog()
        {
            MainForm mf = SignIn();
            Ui.Visitor(_url, "say", "42", "Есть доставка?");
            Ui.Wait(() => View(mf).Contains("Есть доставка?"), "диалога");
            TextBox input = Ui.All<TextBox>(mf)[0];
            // A real click gives the box focus, because xdotool keys go to the focused window.
            Ui.Click(input);
            Ui.Wait(() => input.Focused, "фокуса в поле ввода");
            input.Text = "Да, есть";
            // The caret goes to the end so that Ctrl+Enter appends the new line there.
            input.SelectionStart = input.TextLength;
            Ui.Xdotool("key ctrl+Return");
            Ui.Wait(() => input.Text == "Да, есть\r\n", "новой строки по Ctrl+Enter");
            Ui.Xdotool("key Return");
            Ui.Wait(() => View(mf).Contains("Да, есть"), "ответа в переписке");
            // A "say" with empty text adds nothing on the stand and returns the whole history.
            // Index 0 is the visitor's question and index 1 the operator's reply.
            Assert.Equal("Да, есть", Ui.Visitor(_url, "say", "42", "").Arr("msgs")[1].Str("t"));

            Ui.Visitor(_url, "say", "43", "Здравствуйте");
            Ui.Wait(() => List(mf).Items.Count == 2, "второго диалога");
            input.Text = "черновик";
            List(mf).SelectedIndex = 1;
            // Drafts are kept per dialog: switching clears the box, and switching back restores
            // the draft.
            Assert.Equal("", input.Text);
            List(mf).SelectedIndex = 0;
            Assert.Equal("черновик", input.Text);
        }

        [Fact]
        public void FailedSend_PutsTextBack()
        {
            MainForm mf = SignIn();
            Ui.Visitor(_url, "say", "42", "Есть доставка?");
            Ui.Wait(() => View(mf).Contains("Есть доставка?"), "диалога");
            _site.Stop();
            TextBox input = Ui.All<TextBox>(mf)[0];
            input.Text = "Да";
            Ui.Find<Button>(mf, "Отправить").PerformClick();
            // The box empties at once on click; the text comes back only after the request to the
            // stopped stand fails.
            Assert.Equal("", input.Text);
            Ui.Wait(() => input.Text == "Да", "возврата текста");
            Assert.StartsWith("Сообщение не отправлено", Status(mf));
            // The stand is restarted so that Dispose stops a running listener; Server.Start
            // creates a new HttpListener on the same prefix.
            _site.Start(_url + "/");
        }

        [Fact]
        public void CloseDialogs_OnlyGoneOnesThenChosen()
        {
            MainForm mf = SignIn();
            int first = Ui.Visitor(_url, "say", "42", "Вопрос").Int("dialog");
            Ui.Visitor(_url, "say", "43", "Другой вопрос");
            Ui.Visitor(_url, "leave", "43", "");
            ListBox list = List(mf);
            Ui.Wait(() => list.Items.Count == 2 && !((Dialog)list.Items[1]).Online, "ушедшего посетителя");
            // Only visitor 43 has left, so only that dialog goes.
            Ui.Item(list.ContextMenuStrip.Items, "Закрыть диалоги с ушедшими посетителями").PerformClick();
            Assert.Equal("Клиент 42", Assert.Single(list.Items).ToString());
            list.SelectedIndex = 0;
            Ui.Item(list.ContextMenuStrip.Items, "Закрыть диалог").PerformClick();
            Assert.Empty(list.Items);
            // Once the chat is closed, the stand's lookup skips it and "say" opens a new chat with
            // id count+1. For example, first is 1, visitor 43 got 2, and the new chat gets 3. Each
            // check sends a new request, so it is repeated until the close has reached the stand.
            Ui.Wait(() => Ui.Visitor(_url, "say", "42", "Ещё вопрос").Int("dialog") != first, "закрытия на сервере");
        }

        [Fact]
        public void Status_ChosenInToolbarReachesServer()
        {
            MainForm mf = SignIn();
            Ui.Item(Tool(mf).Items, "Перерыв").PerformClick();
            // Ui.Item matches the top-level drop-down button first, now that it shows the chosen
            // status.
            Assert.IsType<ToolStripDropDownButton>(Ui.Item(Tool(mf).Items, "Перерыв"));
            Assert.Equal("away", Settings.Load().Status);
            // The stand sets the operator's status from each poll, so the choice arrives with the
            // next poll.
            Ui.Wait(() => Status(mf).EndsWith("Статус: Перерыв"), "опроса со статусом «Перерыв»");
            // The stand assigns new chats only to operators whose status is "online", so "away"
            // counts as offline.
            Assert.Equal("offline", NewVisitorSays());
        }

        [Fact]
        public void Sound_SwitchIsSaved()
        {
            MainForm mf = SignIn();
            ToolStripButton sound = (ToolStripButton)Ui.Item(Tool(mf).Items, "Звук");
            sound.PerformClick();
            // One click turns the switch off, both on the button and in the saved Sound setting.
            Assert.False(sound.Checked);
            Assert.False(Settings.Load().Sound);
        }

        [Fact]
        public void OwnerPage_ButtonOnlyForOwner()
        {
            Assert.NotNull(Ui.Item(Tool(SignIn()).Items, "Личный кабинет"));
            // This is a second sign-in through a new LoginForm; both main windows stay open until
            // Dispose.
            Assert.Null(Ui.Item(Tool(SignIn(ShowLogin(), "ivan", "ivan123")).Items, "Личный кабинет"));
        }

        [Fact]
        public void Tray_ClosedWindowHidesAndKeepsWorking()
        {
            MainForm mf = SignIn();
            mf.Close();
            // Close only hides the window, and polling goes on, as the dialog arriving afterwards
            // shows.
            Assert.False(mf.Visible);
            Assert.True(Settings.Load().TrayHintShown);
            Ui.Visitor(_url, "say", "42", "Вы здесь?");
            Ui.Wait(() => List(mf).Items.Count == 1, "диалога при скрытом окне");
        }

        [Fact]
        public void ChangeAccount_LogsOutAndSavesWindow()
        {
            MainForm mf = SignIn();
            Ui.Item(Tool(mf).Items, "Сменить аккаунт").PerformClick();
            Assert.True(mf.ChangeAccount);
            Assert.True(mf.IsDisposed);
            Assert.True(Settings.Load().X >= 0);
            // Logout clears the operator's token and sets it to offline on the stand.
            Assert.Equal("offline", NewVisitorSays());
        }

        [Fact]
        public void LostConnection_IsShownAndPollingGoesOn()
        {
            MainForm mf = SignIn();
            _site.Stop();
            Ui.Wait(() => Status(mf).StartsWith("Нет связи с сервером"), "ошибки связи");
            _site.Start(_url + "/");
            Ui.Wait(() => Status(mf).StartsWith("Подключено"), "восстановления связи");
        }

        [Fact]
        public void SignInElsewhere_ReturnsToSignIn()
        {
            MainForm mf = SignIn();
            // This answers the message box titled "Helper" that the window shows when its session
            // ends.
            Ui.Answer("Helper", delegate (Form f) { f.Close(); });
            // Logging in again replaces the token, so the window's next poll gets the "auth"
            // error.
            new Api(_url).Call("login", "login", "owner", "password", "owner123", "status", "online");
            Ui.Wait(() => mf.IsDisposed, "возврата ко входу");
            Assert.True(mf.ChangeAccount);
        }
    }
}
