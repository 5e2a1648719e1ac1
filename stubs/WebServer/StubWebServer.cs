// Stand-in for the web servers that the system checks reach (the vendor site, the second site,
// the PTS server and the LAC server): it serves the files of FOLDER/<host name>/<path>, so it
// answers both direct requests and requests sent to it as an HTTP proxy.
using System;
using System.IO;
using System.Linq;
using System.Net;

public sealed class StubWebServer : IDisposable
{
    private readonly HttpListener m_Listener = new HttpListener();
    private readonly string m_Folder;

    public StubWebServer(string Folder, int Port)
    {
        m_Folder = Folder;
        m_Listener.Prefixes.Add("http://+:" + Port + "/");
        m_Listener.Start();
        m_Listener.BeginGetContext(Serve, null);
    }

    private void Serve(IAsyncResult Result)
    {
        HttpListenerContext Context;
        try
        {
            Context = m_Listener.EndGetContext(Result);
        }
        catch (Exception)
        {
            return; // Stopped.
        }
        m_Listener.BeginGetContext(Serve, null);

        Uri Url = Context.Request.Url;
        string Path = System.IO.Path.Combine(m_Folder, Url.Host, Uri.UnescapeDataString(Url.AbsolutePath).TrimStart('/'));
        if (Directory.Exists(Path))
            Path = Directory.GetFiles(Path, "index.*").FirstOrDefault();
        if (Context.Request.HttpMethod == "GET" && File.Exists(Path))
        {
            byte[] Body = File.ReadAllBytes(Path);
            Context.Response.OutputStream.Write(Body, 0, Body.Length);
        }
        else
        {
            Context.Response.StatusCode = (int)HttpStatusCode.NotFound;
        }
        Console.WriteLine(Url + " " + Context.Response.StatusCode);
        Context.Response.Close();
    }

    public void Dispose()
    {
        m_Listener.Close();
    }
}
