// Stand-in for the licence server that the install module's Activate page asks for an activation. The
// real server is outside this source. This one listens on the prefix given as its argument (by default
// http://127.0.0.1:8083/) and refuses every request: it answers "ActivationFailed", the name of the
// install module's message for a code that could not activate the system. It activates nothing.
using System;
using System.Net;
using System.Text;

internal static class Program
{
    private static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8083/");
        listener.Start();
        Console.WriteLine("Refusing every activation on " + string.Join(" ", listener.Prefixes));
        var refusal = Encoding.UTF8.GetBytes("ActivationFailed");
        while (true)
        {
            var context = listener.GetContext();
            context.Response.ContentType = "text/plain";
            context.Response.OutputStream.Write(refusal, 0, refusal.Length);
            context.Response.Close();
        }
    }
}
