/*
 * Runs the built service DLL under dotnet as a child process, with every data folder pointed into
 * one temporary folder by command-line settings. The constructor picks two free ports and starts
 * the process, gathering its output into a shared buffer. It returns only once both ports accept
 * connections, and fails early with that output if the process ends. Run covers the command-line
 * modes that end by themselves. Channels with a terminal key or session go through a proxy that
 * adds those headers to each call.
 */
using System.Diagnostics;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Restaurant.Contracts;

namespace Restaurant.Service.Tests;

/// <summary>The built service started as its users start it, with every folder in a temporary one.</summary>
public sealed class ServiceHost : IDisposable
{
    readonly Process _process;
    readonly System.Text.StringBuilder _output = new();

    public string Folder { get; }
    public int Port { get; }
    public int HealthPort { get; }
    public string DatabasePath => Path.Combine(Folder, "Data", "Restaurant.mdb");
    /// <summary>
    /// The process's output threads write the buffer, so reads take the same lock.
    /// </summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    public static string RepoRoot
    {
        get
        {
            // Walks up from the test binaries until it finds the folder holding Restaurant.sln.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Restaurant.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("Restaurant.sln not found above " + AppContext.BaseDirectory);
        }
    }

    /// <summary>The service program built beside the tests (same configuration).</summary>
    public static string ProgramPath
    {
        get
        {
            // The test output folder is bin, then the configuration, then the framework. Its
            // parent's name is therefore the configuration, such as Debug, and the service is
            // taken from the same configuration.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
            return Path.Combine(RepoRoot, "001_Restaurant", "bin", configuration, "net10.0", "Restaurant.Service.dll");
        }
    }

    /// <summary>The settings that replace every %ProgramData% default.</summary>
    public static string[] Settings(string folder) =>
    [
        "--Database:Path=" + Path.Combine(folder, "Data", "Restaurant.mdb"),
        "--Database:BackupFolder=" + Path.Combine(folder, "Backups"),
        "--Logging:Folder=" + Path.Combine(folder, "Logs"),
        "--Gateway:KeyFolder=" + Path.Combine(folder, "Keys"),
        "--Licence:Folder=" + Path.Combine(folder, "Licence"),
        "--Updates:Folder=" + Path.Combine(folder, "Updates"),
        "--Backup:ImagesFolder=" + Path.Combine(folder, "Images"),
    ];

    public ServiceHost(string? folder = null, params string[] extra)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("restaurant-test-").FullName;
        Port = FreePort();
        HealthPort = FreePort();
        var args = new List<string>(Settings(Folder))
        {
            "--Gateway:Port=" + Port, "--Gateway:HealthPort=" + HealthPort
        };
        // A test's extra arguments are appended after the folder and port settings.
        args.AddRange(extra);
        _process = Start(args.ToArray(), _output);
        WaitForPort(Port, TimeSpan.FromSeconds(60));
        WaitForPort(HealthPort, TimeSpan.FromSeconds(60));
    }

    /// <summary>Runs the program with the arguments to its end (command-line modes).</summary>
    public static (int Exit, string Output) Run(params string[] args) => Run(new Dictionary<string, string>(), args);

    /// <summary>The same, with environment variables (e.g. Database__Path) for the modes that read them.</summary>
    public static (int Exit, string Output) Run(IDictionary<string, string> environment, params string[] args)
    {
        var output = new System.Text.StringBuilder();
        using var process = Start(args, output, environment);
        // After two minutes the whole process tree is killed. The second, untimed WaitForExit
        // waits until the redirected output has been read to its end, so the returned text is
        // complete.
        if (!process.WaitForExit(120_000)) { process.Kill(true); throw new TimeoutException("The program did not end."); }
        process.WaitForExit();
        lock (output) return (process.ExitCode, output.ToString());
    }

    static Process Start(string[] args, System.Text.StringBuilder output, IDictionary<string, string>? environment = null)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) info.Environment[name] = value;
        info.ArgumentList.Add(ProgramPath);
        foreach (var a in args) info.ArgumentList.Add(a);
        var process = Process.Start(info)!;
        // Both streams write to one buffer under its lock because their events arrive on different
        // threads. Null Data marks the end of a stream.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    void WaitForPort(int port, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end)
        {
            if (_process.HasExited) throw new InvalidOperationException("The service ended at start:\n" + Output);
            // A successful TCP connect counts as listening. A refused connect is retried every 200
            // ms.
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return; }
            catch (SocketException) { Thread.Sleep(200); }
        }
        throw new TimeoutException("The service did not listen on " + port + ":\n" + Output);
    }

    // Ports are handed out in turn from a block of this process below Linux's ephemeral range
    // (32768 on), so no client socket of a running test takes one before the service binds it.
    static int _next = 20000 + Environment.ProcessId % 120 * 100;

    /// <summary>
    /// Takes the next number from this process's block and keeps it if a listener can bind it, else
    /// moves on. For example, process id 12345 gives 12345 % 120 = 105 and a block from 30500, so
    /// the first port tried is 30501. Interlocked stops parallel tests from taking the same number.
    /// </summary>
    static int FreePort()
    {
        while (true)
        {
            int port = Interlocked.Increment(ref _next);
            var l = new TcpListener(IPAddress.Loopback, port);
            try { l.Start(); l.Stop(); return port; }
            catch (SocketException) { }
        }
    }

    /// <summary>A channel of the client's contract, bound as the client binds it.</summary>
    public IDataGateway Channel(string? terminalKey = null, string? session = null)
    {
        // Unlimited message, buffer and reader quotas and a two-minute send timeout let large
        // results through.
        var binding = new NetTcpBinding(SecurityMode.None)
        {
            MaxReceivedMessageSize = int.MaxValue,
            MaxBufferSize = int.MaxValue,
            SendTimeout = TimeSpan.FromMinutes(2)
        };
        binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
        binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
        var factory = new ChannelFactory<IDataGateway>(binding,
            new EndpointAddress($"net.tcp://127.0.0.1:{Port}{GatewayInfo.EndpointPath}"));
        var channel = factory.CreateChannel();
        // With no key and no session the plain channel is returned, and no headers are added.
        if (terminalKey == null && session == null) return channel;
        return HeaderChannel.Create(channel, terminalKey, session);
    }

    public string Health()
    {
        using var http = new HttpClient();
        return http.GetStringAsync($"http://localhost:{HealthPort}/health").GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        try { if (!_process.HasExited) { _process.Kill(true); _process.WaitForExit(10_000); } } catch { }
        _process.Dispose();
    }

    /// <summary>Adds the client's headers (RetailKeyTerminal, RetailKeySession) to each call.</summary>
    class HeaderChannel : DispatchProxy
    {
        public static IDataGateway Create(IDataGateway inner, string? key, string? session)
        {
            var proxy = Create<IDataGateway, HeaderChannel>();
            // DispatchProxy.Create returns a HeaderChannel typed as the interface, so this cast
            // reaches its fields.
            var h = (HeaderChannel)(object)proxy;
            h._inner = inner; h._key = key; h._session = session;
            return proxy;
        }
        IDataGateway _inner = null!;
        string? _key, _session;

        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
        {
            // Headers added inside an OperationContextScope on the inner channel go with the call
            // made on that channel within the scope.
            using var scope = new OperationContextScope((IContextChannel)_inner);
            if (_key != null) OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("RetailKeyTerminal", "http://norrotec.in/restaurant/2026", _key));
            if (_session != null) OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("RetailKeySession", "http://norrotec.in/restaurant/2026", _session));
            try { return method!.Invoke(_inner, args); }
            catch (System.Reflection.TargetInvocationException e) { throw e.InnerException!; }
        }
    }
}
