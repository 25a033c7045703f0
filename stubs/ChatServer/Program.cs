// Stand-in for the chat site: starts Server on a prefix, default http://127.0.0.1:8080/.
using System;
using System.IO;
using System.Threading;

namespace ChatServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            Server s = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "operators.txt"));
            s.Start(prefix);
            Console.WriteLine("Стенд чат-сайта слушает " + prefix + " (Ctrl+C — остановить)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
