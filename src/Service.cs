/*
 * Runs and installs a Windows service that hosts a runtime described by a settings file. At
 * install time the settings path comes from the "app" install parameter or a "/app=" argument. The
 * installer rewrites the service's launch command to carry "/app <path>" and takes the account,
 * name, description and start type from the settings. At run time the service reads the same path
 * from "/app <path>" and starts the runtime through RuntimeRunner. It stops itself if the server
 * process exits outside a start or stop. A custom command pushes the database password to the
 * running runtime, and OnContinue can wait for that command to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.ServiceProcess;
using System.Diagnostics;
using System.Configuration.Install;
using System.Threading;
using Zenranix.M2EE;
using Zenranix.M2EE.Utils;

namespace Zenranix.ZenranixService
{
    /// <summary>
    /// Entry point that hands one Service instance to the service control manager.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new Service());
        }
    }

    /// <summary>
    /// RunInstaller(true) marks this class for discovery by installer tools such as InstallUtil.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region fields

        private readonly ServiceProcessInstaller serviceProcessInstaller;
        private readonly ServiceInstaller serviceInstaller;
        private Settings settings;
        private bool isInitialized;
        /// <summary>
        /// Guards BeforeInstall so assemblypath is rewritten at most once per installer instance.
        /// </summary>
        private bool isInstallInitialized;

        #endregion

        public ProjectInstaller()
        {
            BeforeInstall += ProjectInstaller_BeforeInstall;
            BeforeUninstall += ProjectInstaller_BeforeUninstall;
            AfterInstall += ProjectInstaller_AfterInstall;
            serviceProcessInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();
            Installers.AddRange(new Installer[] { serviceProcessInstaller, serviceInstaller });
        }

        /// <summary>
        /// Traced with assemblypath C:\svc\x.exe and settings C:\s.yaml: runtime version 4 or
        /// higher gives C:\svc\x.exe /app "C:\s.yaml"; below 4 the quote moves, giving
        /// C:\svc\x.exe" /app "C:\s.yaml.
        /// </summary>
        void ProjectInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            if (isInstallInitialized)
                return;
            Initialize();

            // Create the execute command
            var version = Environment.Version;
            string settingsFilePath = GetSettingsFilePath();

            var sb = new StringBuilder(Context.Parameters["assemblypath"]);
            
            if(version.Major < 4)
                sb.Append('"');
            
            sb.Append(" /app \"").Append(settingsFilePath);

            if (version.Major >= 4)
                sb.Append('"');

            Context.Parameters["assemblypath"] = sb.ToString();

            var serviceAccount = settings.Service.Account;

            // A non-empty UserName takes priority over Account; an Account value matching none of
            // the three names leaves the installer's default account in place.
            if (!String.IsNullOrEmpty(settings.Service.UserName))
            {
                serviceProcessInstaller.Account = ServiceAccount.User;
                
                var userName = settings.Service.UserName;
                // A bare name with neither a backslash nor an @ is taken as a local account, so
                // "svc" becomes ".\svc".
                if (!userName.Contains(@"\") && !userName.Contains(@"@"))
                    userName = ".\\" + userName; // use local machine

                serviceProcessInstaller.Username = userName;
                // The settings hold the password in encrypted form.
                serviceProcessInstaller.Password = Encryption.Decrypt(settings.Service.Password);
            }
            else if (serviceAccount == "LocalService")
            {
                serviceProcessInstaller.Account = ServiceAccount.LocalService;
            }
            else if (serviceAccount == "LocalSystem")
            {
                serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            }
            else if (serviceAccount == "NetworkService")
            {
                serviceProcessInstaller.Account = ServiceAccount.NetworkService;
            }

            serviceInstaller.DisplayName = settings.Service.DisplayName;
            serviceInstaller.Description = settings.Service.Description;
            serviceInstaller.StartType = settings.Service.StartMode.ToWindowsStartMode();

            isInstallInitialized = true;
        }

        /// <summary>
        /// Delayed automatic start is applied in a separate step through ServiceUpdater after
        /// installation has run.
        /// </summary>
        void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            if (settings.Service.StartMode == Settings.ServiceStartMode.automatic_delayed)
            {
                using (var serviceUpdater = new ServiceUpdater(settings))
                    serviceUpdater.UpdateDelayedAutostart();
            }
        }

        private void ProjectInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            // Uninstall only needs ServiceName, which Initialize sets from the settings.
            Initialize();
        }

        /// <summary>
        /// Loads the settings once and sets ServiceName; the install and uninstall paths both rely
        /// on it.
        /// </summary>
        private void Initialize()
        {
            if (isInitialized)
                return;
            settings = Settings.GetInstance(GetSettingsFilePath());
            serviceInstaller.ServiceName = settings.Service.ServiceName;
            isInitialized = true;
        }

        /// <summary>
        /// The "app" install parameter wins; otherwise the first argument starting with "/app=" is
        /// used, so "/app=C:\s.yaml" yields "C:\s.yaml"; with neither, an exception ends the
        /// install.
        /// </summary>
        private string GetSettingsFilePath()
        {
            string appArg = Context.Parameters["app"];
            if (appArg != null)
                return appArg;

            var appLine = Environment.GetCommandLineArgs().Where(arg => arg.StartsWith("/app=")).FirstOrDefault();
            if (appLine != null)
                return appLine.Substring(appLine.IndexOf('=') + 1);
            throw new Exception("No app location given");
        }
    }

    public class Service : ServiceBase
    {
        #region Constants

        /// <summary>
        /// If this is the first start argument, only the server is started and the configure step
        /// is skipped.
        /// </summary>
        public const string START_SERVER_ARGUMENT = "-startserver";

        /// <summary>
        /// Windows accepts service custom command codes from 128 to 255, and this uses 128.
        /// </summary>
        public const int DATABASE_PASSWORD_CONFIGURATION_COMMAND = 128;

        public const int LOG_ENTRY_EVENT_ID = 1;

        #endregion

        #region Fields

        private RuntimeRunner runtimeRunner;
        private Settings settings;
        /// <summary>
        /// Along with isStopping, this stops ServerProcessExited from calling Stop while a start or
        /// stop is in progress.
        /// </summary>
        private bool isStarting;
        private bool isStopping;

        /// <summary>
        /// Both semaphores start at 0 with a maximum of 1. OnCustomCommand releases the first on
        /// entry and the second on exit, so OnContinue can detect a command in flight and wait for
        /// it.
        /// </summary>
        private readonly Semaphore waitForCustomCommandBegin = new Semaphore(0, 1);
        private readonly Semaphore waitForCustomCommandEnd = new Semaphore(0, 1);

        #endregion

        #region Constructor

        public Service()
        {
            InitializeComponent();
            CanPauseAndContinue = true;
        }

        #endregion

        /// <summary>
        /// ServiceName comes from the settings file named by the "/app" argument.
        /// </summary>
        void InitializeComponent()
        {
            ServiceName = Settings.GetInstance(GetSettingsFilePath()).Service.ServiceName;
        }

        #region Overrides

        protected override void OnStart(string[] args)
        {
            isStarting = true;
            isStopping = false;

            try
            {
                settings = Settings.GetInstance(GetSettingsFilePath());

                // The runner is created once and reused on later starts, so the exit handler is
                // attached only once.
                if (runtimeRunner == null)
                {
                    runtimeRunner = new RuntimeRunner(settings);
                    runtimeRunner.ServerProcessExited += ServerProcessExited;
                }

                if (args.Length != 0 && args[0] == START_SERVER_ARGUMENT)
                {
                    runtimeRunner.StartServer(false);
                }
                else
                {
                    // Otherwise the runtime is configured and started with
                    // ReturnOnlyNecessaryDDLCommands passed as the string "True".
                    runtimeRunner.ConfigureAndStartRuntime(null, new Dictionary<string, object>(){{"ReturnOnlyNecessaryDDLCommands", true.ToString()}}, null);
                }
            }
            catch (Exception e)
            {
                // A failed start is logged to the event log and the service then stops itself.
                LogException(e);
                isStarting = false;
                Stop();
            }

            isStarting = false;
        }

        private void LogException(Exception e)
        {
            var sb = new StringBuilder();
            // Walks the inner-exception chain from the outermost exception. For each one it
            // appends the message and stack trace, and for an M2EEException also the server's
            // message and cause.
            for (Exception ex = e; ex != null; ex = ex.InnerException)
            {
                sb.AppendFormat("{0}\r\n{1}\r\n\r\n", ex.Message, ex.StackTrace);
                if (ex is M2EEException)
                {
                    var m2eeException = ex as M2EEException;
                    sb.Append("Server error: ");
                    sb.AppendLine(m2eeException.ServerMessage);
                    sb.Append(m2eeException.ServerCause);
                }
            }
            EventLog.WriteEntry(sb.ToString(), EventLogEntryType.Error, LOG_ENTRY_EVENT_ID);
        }

        protected override void OnCustomCommand(int command)
        {
            waitForCustomCommandBegin.Release();

            try
            {
                switch (command)
                {
                    // Other command codes do nothing apart from releasing both semaphores.
                    case DATABASE_PASSWORD_CONFIGURATION_COMMAND:
                        ConfigureDatabasePassword();
                        break;
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }

            waitForCustomCommandEnd.Release();
        }

        protected override void OnContinue()
        {
            // Waits up to one second for a custom command to begin; if one began, blocks until it
            // ends.
            if (waitForCustomCommandBegin.WaitOne(1000))
                waitForCustomCommandEnd.WaitOne();
        }

        private void ConfigureDatabasePassword()
        {
            // With no password set nothing is sent. An encrypted password is decrypted first, then
            // the plain value goes to the running runtime through its client.
            if (String.IsNullOrEmpty(settings.DatabasePassword))
                return;

            string databasePassword = Encryption.IsEncrypted(settings.DatabasePassword)
                ? Encryption.Decrypt(settings.DatabasePassword, "database password")
                : settings.DatabasePassword;

            var configuration = new Dictionary<string, object>
                                    {
                                        {"DatabasePassword", databasePassword}
                                    };
            runtimeRunner.GetClient().UpdateConfiguration(configuration);            
        }

        /// <summary>
        /// An exit outside a start or stop means the server died, so the service stops itself.
        /// </summary>
        private void ServerProcessExited()
        {
            if (isStarting || isStopping)
                return;

            Stop();
        }

        protected override void OnStop()
        {
            isStopping = true;

            // Only stops the runner if OnStart created one, passing 10000 to its Stop.
            if (runtimeRunner != null)
                runtimeRunner.Stop(10000);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns the argument after the first "/app", so x.exe /app C:\s.yaml gives C:\s.yaml.
        /// The loop ends one short so args[i + 1] always exists; with no such pair it returns null.
        /// </summary>
        private static string GetSettingsFilePath()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; ++i)
                if ("/app".Equals(args[i]))
                    return args[++i];
            return null;
        }

        #endregion
    }
}
