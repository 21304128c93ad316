// Stand-in for the Windows service control manager and InstallUtil, which Mono lacks; it installs nothing.
//   mono ServiceControl.exe run <service.exe> /app <settings>
//   mono ServiceControl.exe install|uninstall <service.exe> /app=<settings>
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

internal static class ServiceControl
{
    private static void Main(string[] args)
    {
        var types = Assembly.LoadFrom(args[1]).GetTypes();
        if (args[0] == "run")
            Run((ServiceBase)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(ServiceBase)))));
        else
            foreach (var type in types.Where(t => TypeDescriptor.GetAttributes(t).Contains(RunInstallerAttribute.Yes)))
                Install((Installer)Activator.CreateInstance(type), args);
    }

    private static void Call(object target, string method, params object[] arguments)
    {
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, arguments);
    }

    // Reads controls from stdin: start [args], a custom command number, continue, stop. Start runs before the
    // next line is read, the others on the thread pool, as the framework runs them. After ServiceBase.Stop(),
    // stop or the end of input, OnStop runs and the process ends, as a stopped service's does.
    private static void Run(ServiceBase service)
    {
        var stopEvent = new ManualResetEvent(false);
        typeof(ServiceBase).GetField("stop_event", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(service, stopEvent);
        new Thread(() => { stopEvent.WaitOne(); Call(service, "OnStop"); Environment.Exit(0); }).Start();

        string line;
        while ((line = Console.ReadLine()) != null && line != "stop")
        {
            string control = line;
            int command;
            if (line.StartsWith("start"))
                Call(service, "OnStart", new object[] { line.Split(' ').Skip(1).ToArray() });
            else if (line == "continue")
                ThreadPool.QueueUserWorkItem(delegate { Call(service, "OnContinue"); Console.WriteLine(control + " done"); });
            else if (int.TryParse(line, out command))
                ThreadPool.QueueUserWorkItem(delegate { Call(service, "OnCustomCommand", command); Console.WriteLine(control + " done"); });
        }
        stopEvent.Set();
    }

    private static void Install(Installer installer, string[] args)
    {
        installer.Context = new InstallContext();
        installer.Context.Parameters["app"] = args[2].Substring(5);
        installer.Context.Parameters["assemblypath"] = Path.GetFullPath(args[1]);
        var service = installer.Installers.OfType<ServiceInstaller>().First();
        var process = installer.Installers.OfType<ServiceProcessInstaller>().First();
        if (args[0] == "uninstall")
        {
            Call(installer, "OnBeforeUninstall", new Hashtable());
            Console.WriteLine("Removing service " + service.ServiceName);
            return;
        }
        Call(installer, "OnBeforeInstall", new Hashtable());
        Console.WriteLine("Creating service {0}\nDisplayName: {1}\nDescription: {2}\nStartType: {3}\nAccount: {4} {5}\nCommandLine: {6}",
            service.ServiceName, service.DisplayName, service.Description, service.StartType, process.Account, process.Username,
            installer.Context.Parameters["assemblypath"]);
        Call(installer, "OnAfterInstall", new Hashtable());
    }
}
