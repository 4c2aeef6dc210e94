using Avalonia;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PriraRen;

class Program
{
    private const string InstanceName = "PriraRen_Unique_Protocol_Mutex";
    private static Mutex? _mutex = null;

    [STAThread]
    public static void Main(string[] args)
    {
        // Force HTTP/2 support for Supabase/Postgrest calls
        System.AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", true);
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

        // Check if another instance is already running
        bool createdNew;
        // createdNew is false when a mutex with this name already exists, which marks this process
        // as a later instance.
        _mutex = new Mutex(true, InstanceName, out createdNew);

        // Register protocol handler if missing
        if (!IsProtocolRegistered())
        {
            RegisterProtocol();
        }

        // Get arguments (Deep Links)
        var protocolArg = args.FirstOrDefault(a => a.StartsWith("priraren://", StringComparison.OrdinalIgnoreCase));

        if (!createdNew)
        {
            // Instance already running - send arguments and exit
            if (!string.IsNullOrEmpty(protocolArg))
            {
                SendArgsToFirstInstance(protocolArg);
            }
            // A later instance exits even when it has no link, so only one copy of the app keeps
            // running.
            return;
        }
        
        // Start Pipe Server (first instance only)
        Task.Run(() => StartPipeServer());

        if (!string.IsNullOrEmpty(protocolArg))
        {
            GlobalAppData.InitialUrl = protocolArg;
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
        
        // Keeps the mutex reachable until the UI loop ends; if it were collected earlier, its
        // handle could be released and the next launch would act as a first instance.
        GC.KeepAlive(_mutex);
    }

    private static void RegisterProtocol()
    {
        try
        {
            var execPath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(execPath)) return;

            using var key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\priraren");
            key.SetValue("", "URL:PriraRen Protocol");
            key.SetValue("URL Protocol", "");

            using var commandKey = key.CreateSubKey("shell\\open\\command");
            // The shell replaces "%1" with the clicked link, so the link arrives in args on the
            // next launch.
            commandKey.SetValue("", $"\"{execPath}\" \"%1\"");
        }
        catch (Exception ex)
        {
            LogException("RegisterProtocol", ex);
        }
    }

    private static bool IsProtocolRegistered()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\priraren");
            if (key == null) return false;
            return key.GetValue("URL Protocol") != null;
        }
        catch (Exception ex)
        {
            LogException("IsProtocolRegistered", ex);
            return false;
        }
    }

    private static void SendArgsToFirstInstance(string arg)
    {
        using var client = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
        try
        {
            // Waits at most one second for the first instance's server; a timeout throws, is only
            // logged, and the link is dropped.
            client.Connect(1000); // 1s timeout
            using var writer = new StreamWriter(client);
            writer.WriteLine(arg);
            writer.Flush();
        }
        catch (Exception ex)
        {
            LogException("SendArgsToFirstInstance", ex);
        }
    }

    private static void StartPipeServer()
    {
        // Each pass creates a fresh server for one client and reads one line from it; errors are
        // logged without ending the loop.
        while (true)
        {
            try
            {
                using var server = new NamedPipeServerStream(InstanceName, PipeDirection.In);
                server.WaitForConnection();
                using var reader = new StreamReader(server);
                string? receivedUrl = reader.ReadLine();
                if (!string.IsNullOrEmpty(receivedUrl))
                {
                    // The pipe thread does not wait for this; parsing runs later on the UI thread,
                    // and only when the current application is an App.
                    Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                    {
                        if (Avalonia.Application.Current is App app)
                        {
                            await app.ParseAuthUrl(receivedUrl);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                LogException("StartPipeServer", ex);
            }
        }
    }

    private static void LogException(string context, Exception ex)
    {
        try
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "priraren_error.log");
            // Any failure while writing the log is swallowed, so logging never throws to its
            // caller.
            File.AppendAllText(path, $"[{DateTime.Now}] {context}: {ex}\n");
        }
        catch { }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
