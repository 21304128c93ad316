/*
 * Exercises the service end to end. Each test writes a settings file into its own temporary
 * directory and launches the service under mono-service or ServiceControl.exe, with the Python
 * script runtime.py as the server. It then checks the lines the processes print, which all collect
 * in one list. Tests assert ordering by comparing the indexes that WaitFor returns, and they check
 * process exit with Ended. xUnit builds a new instance for each test, so directory, output and
 * port are never shared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using Zenranix.M2EE;
using Zenranix.M2EE.Utils;

// The service in processes, with the stand-ins.
public class ServiceTests
{
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
    private static readonly string Exe = Bin + "ZenranixService.exe";
    private readonly string directory = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;
    private readonly List<string> output = new List<string>();
    /// <summary>
    /// One random port per test serves as the admin port and forms the service name Test{port}.
    /// </summary>
    private readonly int port = new Random().Next(20000, 60000);

    /// <summary>
    /// Produces the encrypted: format that Encryption.Decrypt reads.
    /// </summary>
    private static string Encrypt(string value)
    {
        return "encrypted:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine));
    }

    private string WriteSettings(string databasePassword, string service)
    {
        string path = directory + "/settings.xml";
        // {0} is the port, used in both the service name and AdminPort; {1} is extra Service
        // elements; {2} is the binary directory that the script path is relative to; {3} is the
        // database password, which may be empty.
        File.WriteAllText(path, String.Format("<Settings><Service><ServiceName>Test{0}</ServiceName>{1}</Service><ServerPath>python3</ServerPath>" +
            "<ServerArguments>{2}../../../../stubs/runtime.py</ServerArguments><AdminPort>{0}</AdminPort><AdminPassword>admin</AdminPassword>" +
            "<DatabasePassword>{3}</DatabasePassword></Settings>", port, service, Bin, databasePassword));
        return path;
    }

    private Process Start(string command, string arguments)
    {
        var startInfo = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // Sends event log entries to files under the test directory, where the failed-start test
        // reads Application/1.log.
        startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + directory;
        var process = Process.Start(startInfo);
        // Lines arrive on other threads, so every access to output takes its lock.
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        process.BeginOutputReadLine();
        return process;
    }

    private Process MonoService(string arguments)
    {
        // The settings path is appended directly after arguments, so callers end them with the
        // switch that takes it, such as "/app ".
        return Start("mono-service", "--no-daemon -l:" + directory + "/lock " + Exe + " " + arguments + WriteSettings("db-secret", ""));
    }

    private Process ServiceControl(string job, string app)
    {
        return Start("mono", Bin + "ServiceControl.exe " + job + " " + Exe + " " + app);
    }

    private Process Run(string databasePassword, string start)
    {
        var service = ServiceControl("run", "/app " + WriteSettings(databasePassword, ""));
        // The first line of standard input names the command for run to perform, such as start or
        // start -startserver.
        service.StandardInput.WriteLine(start);
        return service;
    }

    private int WaitFor(string text)
    {
        // Up to 300 polls of 100 ms, about 30 s in all; returning the index of the first matching
        // line lets tests assert that one line came before another.
        for (int i = 0; i < 300; i++, Thread.Sleep(100))
            lock (output)
            {
                int index = output.FindIndex(line => line.Contains(text));
                if (index >= 0)
                    return index;
            }
        throw new TimeoutException(text);
    }

    private static void Ended(Process process)
    {
        Assert.True(process.WaitForExit(30000));
        // The parameterless wait also lets the asynchronous output reader finish, so output is
        // complete for the assertions that follow.
        process.WaitForExit();
    }

    [Fact]
    public void StartConfiguresAndStartsTheRuntimeAndStopShutsItDown()
    {
        var service = MonoService("/app ");
        Assert.True(WaitFor("{\"DatabasePassword\": \"db-secret\", \"ReturnOnlyNecessaryDDLCommands\": \"True\"}") < WaitFor("\"start\""));

        // kill sends SIGTERM, which stops the service, and the runtime must then log a shutdown
        // request.
        Process.Start("kill", service.Id.ToString());
        Ended(service);
        WaitFor("\"shutdown\"");
    }

    [Fact]
    public void StartServerOnlyStartsTheServer()
    {
        var service = MonoService("-startserver /app ");
        WaitFor("listening");

        Process.Start("kill", service.Id.ToString());
        Ended(service);
        // Only these two lines appear, so no configuration and no start were sent.
        Assert.Equal(new[] { "listening", "{\"action\": \"shutdown\", \"params\": {}}" }, output);
    }

    [Fact]
    public void CustomCommandPushesTheDecryptedPasswordAndContinueWaitsForIt()
    {
        var service = Run(Encrypt("db-secret"), "start -startserver");
        WaitFor("listening");
        // After 128 is sent, the decrypted password must reach the runtime before continue reports
        // done.
        service.StandardInput.WriteLine("128\ncontinue");

        Assert.True(WaitFor("\"update_configuration\", \"params\": {\"DatabasePassword\": \"db-secret\"}}") < WaitFor("continue done"));
        service.StandardInput.WriteLine("stop");
        Ended(service);
    }

    [Fact]
    public void FailedStartIsLoggedWithTheServerErrorAndStopsTheService()
    {
        // With an empty database password none is pushed, so start fails, and the server's message
        // and cause are logged on consecutive lines.
        var service = Run("", "start");

        Ended(service);
        Assert.Contains("Server error: Could not connect to the database" + Environment.NewLine + "No DatabasePassword is configured",
            File.ReadAllText(directory + "/Application/1.log"));
    }

    [Fact]
    public void RuntimeExitStopsTheService()
    {
        var service = Run("db-secret", "start");
        WaitFor("\"start\"");

        // Shutting the runtime down through its own admin API, without going through the service,
        // must still end the service.
        new M2EEClient(port, "admin").Request("shutdown", null);
        Ended(service);
    }

    [Fact]
    public void InstallCreatesTheServiceFromTheSettingsAndUninstallRemovesIt()
    {
        string settings = WriteSettings("", "<DisplayName>Z</DisplayName><Description>D</Description>" +
            "<StartMode>automatic_delayed</StartMode><Account>LocalSystem</Account><UserName>svc</UserName><Password>" + Encrypt("pw") + "</Password>");
        Ended(ServiceControl("install", "/app=" + settings));
        // automatic_delayed is reported as Automatic, and the delay is checked separately in the
        // registry.
        Assert.Equal(new[] { "Creating service Test" + port, "DisplayName: Z", "Description: D", "StartType: Automatic",
                             @"Account: User .\svc", "CommandLine: " + Exe + " /app \"" + settings + "\"" }, output);
        string key = @"SYSTEM\CurrentControlSet\Services\Test" + port;
        Assert.Equal(1, Registry.LocalMachine.OpenSubKey(key).GetValue("DelayedAutostart"));
        // The test deletes the key itself, so no registry state outlives the test.
        Registry.LocalMachine.DeleteSubKeyTree(key);

        output.Clear();
        Ended(ServiceControl("uninstall", "/app=" + settings));
        Assert.Equal(new[] { "Removing service Test" + port }, output);
    }

    [Fact]
    public void StartModesMapToWindowsStartModes()
    {
        // The enum's declaration order gives automatic, automatic_delayed, manual, disabled.
        Assert.Equal("Automatic Automatic Manual Disabled", String.Join(" ", Enum.GetValues(typeof(Settings.ServiceStartMode))
            .Cast<Settings.ServiceStartMode>().Select(mode => mode.ToWindowsStartMode())));
    }

    [Fact]
    public void EncryptionTellsEncryptedValuesFromPlainTextAndNamesWhatItCannotDecrypt()
    {
        Assert.False(Encryption.IsEncrypted("secret"));

        // Valid Base64 that is not protected data makes Unprotect throw, and Decrypt wraps that
        // exception.
        var e = Assert.Throws<Exception>(() => Encryption.Decrypt("encrypted:AAAA", "database password"));
        Assert.Equal("Could not decrypt the database password", e.Message);
        Assert.IsType<CryptographicException>(e.InnerException);
    }
}
