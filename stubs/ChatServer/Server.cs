// Stand-in for the chat site: the operator API (/api/client.php) that Helper calls and the
// visitor side of the site's chat widget (/api/visitor.php). State lives in memory only.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace ChatServer
{
    /// <summary>
    /// Keeps operators, chats and messages in in-memory lists and answers two form-encoded
    /// endpoints with JSON, handling requests one at a time on a single background thread under one
    /// lock. Operators are read from a semicolon-separated file. Logging in issues a new token, so
    /// any earlier token for that operator stops matching. A visitor's first "say" opens a chat
    /// with the first online operator of the account. Operators poll for their open chats and for
    /// messages with ids above "since". Nothing is kept after the process ends.
    /// </summary>
    class Operator
    {
        public int Id;
        public string Login, Password, Name, Account, Org;
        public string Token;
        public string Status = "offline";
    }

    class Chat
    {
        public int Id;
        public string Account, Vid, Url = "", Title = "";
        public bool Online, Closed;
        public Operator Op;
    }

    class Message
    {
        public int Id;
        public Chat Chat;
        public string Author, Name, Text;
        public long Ts;
    }

    public class Server
    {
        readonly object _lock = new object();
        readonly List<Operator> _ops = new List<Operator>();
        readonly List<Chat> _chats = new List<Chat>();
        readonly List<Message> _msgs = new List<Message>();
        HttpListener _http;

        // operators.txt: login;password;name;account;org — account is the owner's login.
        public Server(string operatorsFile)
        {
            foreach (string line in File.ReadAllLines(operatorsFile, Encoding.UTF8))
            {
                string[] p = line.Split(';');
                if (p.Length < 5) continue;
                _ops.Add(new Operator { Id = _ops.Count + 1, Login = p[0], Password = p[1], Name = p[2], Account = p[3], Org = p[4] });
            }
        }

        public void Start(string prefix)
        {
            _http = new HttpListener();
            _http.Prefixes.Add(prefix);
            _http.Start();
            HttpListener http = _http;
            Thread t = new Thread(delegate () { Loop(http); }) { IsBackground = true };
            t.Start();
        }

        public void Stop()
        {
            _http.Abort();
        }

        void Loop(HttpListener http)
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = http.GetContext(); }
                catch (Exception) { return; }          // слушатель остановлен
                try { Answer(ctx); }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            string body;
            using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            NameValueCollection f = HttpUtility.ParseQueryString(body);
            Dictionary<string, object> j;
            string path = ctx.Request.Url.AbsolutePath;
            lock (_lock)
            {
                if (path == "/api/client.php") j = Client(f);
                else if (path == "/api/visitor.php") j = Visitor(f);
                else { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
            }
            byte[] b = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(j));
            ctx.Response.KeepAlive = false;       // остановка стенда сразу рвёт связь, как у недоступного сервера
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        static Dictionary<string, object> Ok()
        {
            return new Dictionary<string, object> { { "ok", true } };
        }

        static Dictionary<string, object> Error(string text, string code)
        {
            return new Dictionary<string, object> { { "ok", false }, { "error", text }, { "code", code } };
        }

        Dictionary<string, object> Client(NameValueCollection f)
        {
            string a = f["a"];
            Dictionary<string, object> j = Ok();
            if (a == "login")
            {
                Operator o = _ops.Find(x => x.Login == f["login"] && x.Password == f["password"]);
                if (o == null) return Error("Неверный логин или пароль.", "login");
                o.Token = Guid.NewGuid().ToString("N");   // прежний сеанс этого оператора кончается
                o.Status = f["status"] ?? "online";
                j["token"] = o.Token; j["id"] = o.Id; j["name"] = o.Name;
                j["login"] = o.Login; j["account"] = o.Account; j["org"] = o.Org;
                return j;
            }
            string token = f["token"];
            Operator op = _ops.Find(x => x.Token != null && x.Token == token);
            if (op == null) return Error("Сеанс завершён. Войдите снова.", "auth");
            if (a == "poll")
            {
                op.Status = f["status"];
                int since;
                int.TryParse(f["since"], out since);
                List<object> dialogs = new List<object>();
                foreach (Chat c in _chats)
                    if (c.Op == op && !c.Closed)
                        dialogs.Add(new Dictionary<string, object> { { "id", c.Id }, { "vid", c.Vid }, { "url", c.Url }, { "title", c.Title }, { "online", c.Online } });
                List<object> msgs = new List<object>();
                foreach (Message m in _msgs)
                    if (m.Id > since && m.Chat.Op == op && !m.Chat.Closed) msgs.Add(Json(m));
                j["dialogs"] = dialogs;
                j["msgs"] = msgs;
                j["last"] = _msgs.Count;                 // id сообщений идут подряд с 1
                return j;
            }
            if (a == "logout")
            {
                op.Token = null;
                op.Status = "offline";
                return j;
            }
            Chat chat = _chats.Find(x => x.Id.ToString() == f["dialog"] && x.Op == op && !x.Closed);
            if (a == "history" || a == "send" || a == "close")
            {
                if (chat == null) return Error("Диалог не найден.", "dialog");
                if (a == "history") j["msgs"] = History(chat);
                else if (a == "send") j["msg"] = Json(Add(chat, "o", op.Name, f["text"]));
                else chat.Closed = true;
                return j;
            }
            return Error("Неизвестное действие.", "action");
        }

        Dictionary<string, object> Visitor(NameValueCollection f)
        {
            string account = f["account"], vid = f["vid"];
            Chat chat = _chats.Find(x => x.Account == account && x.Vid == vid && !x.Closed);
            if (f["a"] == "leave")
            {
                if (chat != null) chat.Online = false;
                return Ok();
            }
            if (f["a"] != "say") return Error("Неизвестное действие.", "action");
            if (chat == null)
            {
                // Новый диалог получает первый оператор аккаунта, который онлайн.
                Operator op = _ops.Find(x => x.Account == account && x.Token != null && x.Status == "online");
                if (op == null) return Error("offline", "offline");
                chat = new Chat { Id = _chats.Count + 1, Account = account, Vid = vid, Op = op };
                _chats.Add(chat);
            }
            chat.Online = true;
            if (!String.IsNullOrEmpty(f["url"])) chat.Url = f["url"];
            if (!String.IsNullOrEmpty(f["title"])) chat.Title = f["title"];
            if (!String.IsNullOrEmpty(f["text"])) Add(chat, "v", "", f["text"]);
            Dictionary<string, object> j = Ok();
            j["dialog"] = chat.Id;
            j["msgs"] = History(chat);
            return j;
        }

        Message Add(Chat chat, string author, string name, string text)
        {
            Message m = new Message { Id = _msgs.Count + 1, Chat = chat, Author = author, Name = name, Text = text ?? "",
                                      Ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds };
            _msgs.Add(m);
            return m;
        }

        List<object> History(Chat chat)
        {
            List<object> l = new List<object>();
            foreach (Message m in _msgs) if (m.Chat == chat) l.Add(Json(m));
            return l;
        }

        static Dictionary<string, object> Json(Message m)
        {
            return new Dictionary<string, object> { { "id", m.Id }, { "d", m.Chat.Id }, { "a", m.Author }, { "n", m.Name }, { "t", m.Text }, { "ts", m.Ts } };
        }
    }
}
