// Stand-in for the plug-in's activation server, a licence server that can't be had here: it refuses every request,
// in the form the plug-in reads, and issues no token. Listens on 127.0.0.1 at the port named on its command line.
using System;
using System.IO;
using System.Net;
using System.Text;

/// <summary>
/// Serves requests one at a time in an endless loop: each request is logged with any body, its
/// method and path pick a fixed answer, and any other route gets a plain-text 404.
/// </summary>
static class ActivationServer
{
    const string Refusal = "активация недоступна";

    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        listener.Start();
        Console.WriteLine("Activation server stand-in on http://127.0.0.1:" + args[0] + "/, refusing every request");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string route = request.HttpMethod + " " + request.Url.AbsolutePath;
            int status = 200;
            string type = "application/json", answer;
            if (route == "GET /login")
            {
                type = "text/html; charset=utf-8";
                answer = "<!DOCTYPE html><html><body><p>Bazaar Combat Speed: " + Refusal + "</p></body></html>";
            }
            else if (route == "GET /poll") answer = "{\"status\":\"error\",\"message\":\"" + Refusal + "\"}";
            else if (route == "POST /refresh") answer = "{\"status\":\"error\",\"code\":\"refused\",\"message\":\"" + Refusal + "\"}";
            else { status = 404; type = "text/plain"; answer = "not found"; }
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + (body.Length > 0 ? " " + body : "") + " -> " + status);

            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
