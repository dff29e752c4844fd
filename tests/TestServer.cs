/*
 * Test helpers. TestServer runs an HttpListener on loopback with a background loop that answers
 * each request from a callback. Scratch is a temporary folder with a path indexer and a file
 * writer. Disposing either one stops the server or deletes the folder.
 */
using System.Net;
using System.Net.Sockets;

namespace Rifts.Launcher.Tests;

/// <summary>A real HTTP server on 127.0.0.1: answers each path with what <c>respond</c> gives, 404 for null.</summary>
sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestServer(Func<string, byte[]?> respond, int port = 0)
    {
        // Port 0 means any free port: a TcpListener binds briefly to learn one from the OS, then
        // releases it for HttpListener.
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        // BaseUri ends in a slash, which tests rely on when appending names such as manifest.json.
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        // Close makes GetContextAsync throw, which ends this loop.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The path without its leading slash, for example files/<hash>.
                byte[]? body = respond(context.Request.Url!.AbsolutePath.TrimStart('/'));
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    /// <summary>Serves the files of a folder, as the README's static web server does.</summary>
    public static TestServer Folder(string folder) =>
        new(path => File.Exists(Path.Combine(folder, path)) ? File.ReadAllBytes(Path.Combine(folder, path)) : null);

    public Uri BaseUri { get; }

    public void Dispose() => _listener.Close();
}

/// <summary>A temporary folder with a client build in it, removed afterwards.</summary>
sealed class Scratch : IDisposable
{
    /// <summary>
    /// Created once per instance under the system temp folder.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("rifts-").FullName;

    public string this[string relative] => Path.Combine(Root, relative);

    public string Write(string relative, string text)
    {
        string path = this[relative];
        // Creates parent folders so nested relative paths can be written directly.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
