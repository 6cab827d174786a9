using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TORRAVIO;
using TORRAVIO.Data;
using Xunit;

namespace TORRAVIO.Tests;

public class SignInTests
{
    [Fact]
    public void Verifyuser_signs_in_through_the_gateway_and_refuses_a_wrong_password()
    {
        using var service = new Service();
        GatewayClient.Reconfigure(new ClientSettings { Server = "127.0.0.1", Port = service.Port });
        var util = new ClsUtility();

        Assert.False(util.Verifyuser("admin", "wrong"));
        Assert.True(util.Verifyuser("admin", "admin"));
        Assert.Equal(4, ClsUtility.LoginAutoID);
        Assert.Equal("admin", ClsUtility.UserName, ignoreCase: true);
        Assert.False(string.IsNullOrEmpty(GatewayClient.SessionToken));
    }

    /// <summary>The built service on a new database in a temporary folder, on a free loopback port.</summary>
    sealed class Service : IDisposable
    {
        readonly Process _process;
        public int Port { get; }

        public Service()
        {
            string folder = Directory.CreateTempSubdirectory("torravio-test-").FullName;
            string db = Path.Combine(folder, "Data", "Restaurant.mdb");
            using (var create = Dotnet("--create-db", db))
                Assert.True(create.WaitForExit(120_000) && create.ExitCode == 0, "--create-db failed");

            Port = FreePort();
            _process = Dotnet(
                "--Database:Path=" + db,
                "--Database:BackupFolder=" + Path.Combine(folder, "Backups"),
                "--Logging:Folder=" + Path.Combine(folder, "Logs"),
                "--Gateway:KeyFolder=" + Path.Combine(folder, "Keys"),
                "--Licence:Folder=" + Path.Combine(folder, "Licence"),
                "--Updates:Folder=" + Path.Combine(folder, "Updates"),
                "--Backup:ImagesFolder=" + Path.Combine(folder, "Images"),
                "--Gateway:Port=" + Port, "--Gateway:HealthPort=" + FreePort());
            // The client on the service's own PC signs its calls with the service's local key.
            Environment.SetEnvironmentVariable("Gateway__KeyFolder", Path.Combine(folder, "Keys"));
            WaitForPort();
        }

        static Process Dotnet(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(ProgramPath);
            foreach (var a in args) info.ArgumentList.Add(a);
            var p = Process.Start(info)!;
            p.OutputDataReceived += (_, _) => { };
            p.ErrorDataReceived += (_, _) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>The service program built beside the tests (same configuration).</summary>
        static string ProgramPath
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Restaurant.sln"))) dir = dir.Parent;
                var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
                return Path.Combine(dir!.FullName, "001_Restaurant", "bin", configuration, "net10.0", "Restaurant.Service.dll");
            }
        }

        void WaitForPort()
        {
            var end = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < end && !_process.HasExited)
            {
                try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, Port); return; }
                catch (SocketException) { Thread.Sleep(200); }
            }
            throw new TimeoutException("The service did not listen on " + Port);
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            try { if (!_process.HasExited) { _process.Kill(true); _process.WaitForExit(10_000); } } catch { }
            _process.Dispose();
        }
    }
}
