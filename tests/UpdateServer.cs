/*
 * Runs a real HTTP server for tests by creating a unique temporary tree, writing an nginx config
 * whose root is the www folder, starting nginx as a child process and blocking until its port
 * accepts connections. Tests then drop files under that root with Serve or WriteManifest and build
 * manifest text from the returned UpdateFile records with Line. Dispose kills nginx and deletes
 * the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using TelteMex;

/// <summary>
/// Serves a temporary folder with Debian's nginx on a free 127.0.0.1 port, beside a client folder
/// and a state folder, and stops it and removes them all on Dispose.
/// </summary>
public sealed class UpdateServer : IDisposable
{
    public readonly string Top = Path.Combine(Path.GetTempPath(), "teltemex-update-" + Guid.NewGuid().ToString("N"));
    public string Www { get { return Path.Combine(Top, "www"); } }
    public string Client { get { return Path.Combine(Top, "client"); } }
    public string State { get { return Path.Combine(Top, "state"); } }
    readonly Process nginx;
    readonly int port;

    public UpdateServer()
    {
        foreach (string folder in new[] { Www, Client, State }) Directory.CreateDirectory(folder);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 makes the OS pick a free port, which is read back and released so
        // nginx can listen on it.
        probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        string config = Path.Combine(Top, "nginx.conf");
        // Daemon and master process are off, so the process started below is nginx itself and Kill
        // in Dispose stops it.
        File.WriteAllText(config, "daemon off;\nmaster_process off;\npid " + Top + "/nginx.pid;\nerror_log " + Top + "/error.log;\nevents {}\n"
            + "http {\n  access_log off;\n  server {\n    listen 127.0.0.1:" + port + ";\n    root " + Www + ";\n  }\n}\n");
        nginx = Process.Start(new ProcessStartInfo("nginx", "-e " + Top + "/error.log -p " + Top + " -c " + config) { UseShellExecute = false });
        // Retries up to 100 times at 50 ms, about five seconds; if nginx exits or retries run out,
        // its error log goes into the IOException.
        for (int i = 0; ; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return; }
            catch (SocketException) when (i < 100 && !nginx.HasExited) { Thread.Sleep(50); }
            catch (SocketException) { throw new IOException("nginx did not start: " + File.ReadAllText(Path.Combine(Top, "error.log"))); }
        }
    }

    public Uri Manifest { get { return new Uri("http://127.0.0.1:" + port + "/updates/manifest.txt"); } }

    /// <summary>Puts a file where the engine asks for it: the server's root joined with its path.</summary>
    public UpdateFile Serve(string path, byte[] data)
    {
        string file = Path.Combine(Www, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, data);
        // Path stays relative to the root, matching the URL and manifest entry.
        return new UpdateFile { Path = path, Size = data.Length, Hash = Sha256(data) };
    }

    public void WriteManifest(string text) { Serve("updates/manifest.txt", System.Text.Encoding.UTF8.GetBytes(text)); }

    /// <summary>
    /// Gives one entry such as "FILE|updates/a.bin|3|&lt;hash&gt;" followed by a newline.
    /// </summary>
    public static string Line(UpdateFile file) { return "FILE|" + file.Path + "|" + file.Size + "|" + file.Hash + "\n"; }

    public static string Sha256(byte[] data)
    {
        // BitConverter yields "AB-CD-…", so dashes are removed and letters lowercased, giving 64
        // hex characters.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    public void Dispose()
    {
        // InvalidOperationException is ignored so cleanup still deletes the folder.
        try { nginx.Kill(); nginx.WaitForExit(); } catch (InvalidOperationException) { }
        nginx.Dispose();
        Directory.Delete(Top, true);
    }
}
