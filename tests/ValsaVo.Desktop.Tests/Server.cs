/*
 * Starts the SMS server project as a separate dotnet process on a free loopback port, with a
 * temporary copy of the test ERP file and an empty incoming-SMS file, and blocks until it answers.
 * Tests append lines to Incoming to fake received messages. Dispose kills the process and waits
 * for it, then deletes both files.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ValsaVo.Desktop.Tests;

/// <summary>
/// The server stand-in of stubs/SmsServer on a free loopback port, with its own copy of this
/// project's ERP file and an incoming-SMS file; stopped when disposed.
/// </summary>
public sealed class Server : IDisposable
{
    private readonly Process _process;
    public string Url { get; }
    public string ErpFile { get; } = Path.GetTempFileName();
    public string Incoming { get; } = Path.GetTempFileName();

    public Server(string? apiKey = null)
    {
        var here = AppDomain.CurrentDomain.BaseDirectory;
        File.Copy(Path.Combine(here, "erp.json"), ErpFile, true);
        var dll = Path.GetFullPath(Path.Combine(here, "../../../../../stubs/SmsServer/bin/Debug/net10.0/SmsServer.dll"));
        // Port 0 lets the operating system pick a free port; the listener is stopped so that the
        // server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The key is passed only when one is given, so new Server() runs without one.
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{dll}\" --urls {Url} --erp \"{ErpFile}\" --incoming \"{Incoming}\" --Logging:LogLevel:Default=Warning"
            + (apiKey is null ? "" : $" --api-key {apiKey}")) { UseShellExecute = false })!;
        using var http = new HttpClient();
        var end = DateTime.UtcNow.AddSeconds(60);
        // Any HTTP response counts as ready; connection failures are retried every 200 ms for 60
        // seconds, after which the exception leaves the constructor.
        while (true)
        {
            try { http.GetAsync(Url + "/api/status").GetAwaiter().GetResult(); return; }
            catch (HttpRequestException) when (DateTime.UtcNow < end) { Thread.Sleep(200); }
        }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        File.Delete(ErpFile);
        File.Delete(Incoming);
    }
}
