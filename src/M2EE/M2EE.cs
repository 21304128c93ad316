/*
 * Reads the service's XML settings, starts the runtime's server process with the admin port and
 * password in its environment, and then talks to that server with JSON over HTTP on the loopback
 * address. RuntimeRunner owns the Process and one M2EEClient built from the same settings, so the
 * client's port and password are always the ones the server was given. StartServer, or
 * ConfigureAndStartRuntime, which calls it, must run before any request, and Stop runs after. When
 * the runtime fails an action, the error is an M2EEException carrying the server's message and
 * cause, while transport failures surface as WebException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using Zenranix.M2EE.Utils;

namespace Zenranix.M2EE
{
    // The service's settings: an XML file with root element Settings.
    public class Settings
    {
        /// <summary>
        /// XmlSerializer matches these member names against element text, so these lowercase
        /// spellings, underscore included, are the only accepted values.
        /// </summary>
        public enum ServiceStartMode { automatic, automatic_delayed, manual, disabled }

        public class ServiceSettings
        {
            public string ServiceName, DisplayName, Description;
            public ServiceStartMode StartMode;
            public string Account, UserName, Password;
        }

        /// <summary>
        /// XmlSerializer fills these public fields from child elements of the same name; a missing
        /// element leaves null, or 0 for AdminPort.
        /// </summary>
        public ServiceSettings Service;
        public string ServerPath, ServerArguments;
        public int AdminPort;
        public string AdminPassword, DatabasePassword;

        public static Settings GetInstance(string path)
        {
            // Throws if the file is missing or its XML does not match this class; the stream is
            // closed either way.
            using (var stream = File.OpenRead(path))
                return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
        }
    }

    // Posts {"action": ..., "params": {...}} to the runtime's admin API.
    public class M2EEClient
    {
        private readonly string url;
        private readonly string authentication;

        public class Reply
        {
            public int result;
            public string message, cause;
        }

        public M2EEClient(int adminPort, string adminPassword)
        {
            url = "http://127.0.0.1:" + adminPort + "/";
            // The header carries the Base64 of the password's UTF-8 bytes, so admin becomes
            // YWRtaW4=.
            authentication = Convert.ToBase64String(Encoding.UTF8.GetBytes(adminPassword));
        }

        public void Request(string action, IDictionary<string, object> parameters)
        {
            var serializer = new JavaScriptSerializer();
            // A null parameters argument still sends an empty object, so echo goes out as
            // {"action":"echo","params":{}}.
            var request = new Dictionary<string, object> { { "action", action }, { "params", parameters ?? new Dictionary<string, object>() } };
            Reply reply;
            using (var webClient = new WebClient { Encoding = Encoding.UTF8 })
            {
                webClient.Headers["Content-Type"] = "application/json";
                webClient.Headers["X-M2EE-Authentication"] = authentication;
                // Connection and HTTP failures leave UploadString as WebException, which
                // StartServer catches while it polls.
                reply = serializer.Deserialize<Reply>(webClient.UploadString(url, serializer.Serialize(request)));
            }
            // A nonzero result means the runtime rejected the action, as distinct from a transport
            // error.
            if (reply.result != 0)
                throw new M2EEException(action, reply.message, reply.cause);
        }

        public void UpdateConfiguration(IDictionary<string, object> configuration)
        {
            Request("update_configuration", configuration);
        }
    }

    public class M2EEException : Exception
    {
        public readonly string ServerMessage;
        public readonly string ServerCause;

        public M2EEException(string action, string serverMessage, string serverCause)
            : base("The runtime failed the action " + action)
        {
            ServerMessage = serverMessage;
            ServerCause = serverCause;
        }
    }

    // Runs the runtime's server process and drives it through its admin API.
    public class RuntimeRunner
    {
        private readonly Settings settings;
        private readonly M2EEClient client;
        private Process process;

        public event Action ServerProcessExited;

        public RuntimeRunner(Settings settings)
        {
            this.settings = settings;
            client = new M2EEClient(settings.AdminPort, settings.AdminPassword);
        }

        public M2EEClient GetClient()
        {
            return client;
        }

        // With wait, this returns once the server answers echo, and throws if it ends first.
        public void StartServer(bool wait)
        {
            var startInfo = new ProcessStartInfo(settings.ServerPath, settings.ServerArguments) { UseShellExecute = false };
            // Passed in the environment so the server listens where the client built in the
            // constructor sends.
            startInfo.EnvironmentVariables["M2EE_ADMIN_PORT"] = settings.AdminPort.ToString();
            startInfo.EnvironmentVariables["M2EE_ADMIN_PASS"] = settings.AdminPassword;
            process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            // Subscribed before Start so that an early exit still raises ServerProcessExited.
            process.Exited += delegate { if (ServerProcessExited != null) ServerProcessExited(); };
            process.Start();

            // Polls every 100 ms with no time limit, retrying refused connections while the server
            // starts up; only a process exit ends the wait with an error, and with wait false the
            // body never runs.
            for (; wait; Thread.Sleep(100))
            {
                try
                {
                    client.Request("echo", null);
                    return;
                }
                catch (WebException)
                {
                    // Checked after each failed echo, so an exit is noticed within one poll;
                    // ExitCode can be read because HasExited is true.
                    if (process.HasExited)
                        throw new Exception("The server process exited with code " + process.ExitCode);
                }
            }
        }

        public void ConfigureAndStartRuntime(IDictionary<string, object> appContainerConfiguration,
            IDictionary<string, object> configuration, IDictionary<string, object> startParameters)
        {
            StartServer(true);
            // Container settings are sent first, then the runtime configuration, and start comes
            // last.
            if (appContainerConfiguration != null)
                client.Request("update_appcontainer_configuration", appContainerConfiguration);

            // The settings' database password goes in first, so a DatabasePassword entry in
            // configuration overwrites it; an empty or missing password adds nothing.
            var runtimeConfiguration = new Dictionary<string, object>();
            if (!String.IsNullOrEmpty(settings.DatabasePassword))
                runtimeConfiguration["DatabasePassword"] = Encryption.IsEncrypted(settings.DatabasePassword)
                    ? Encryption.Decrypt(settings.DatabasePassword, "database password")
                    : settings.DatabasePassword;
            if (configuration != null)
                foreach (var entry in configuration)
                    runtimeConfiguration[entry.Key] = entry.Value;
            client.UpdateConfiguration(runtimeConfiguration);
            client.Request("start", startParameters);
        }

        // Asks the server to shut down, and kills it when it has not ended within the timeout.
        public void Stop(int timeout)
        {
            // Does nothing before StartServer or once the process has already ended.
            if (process == null || process.HasExited)
                return;
            try
            {
                client.Request("shutdown", null);
            }
            finally
            {
                // Runs even when the shutdown request throws, and that exception still propagates
                // afterwards; the timeout is in milliseconds.
                if (!process.WaitForExit(timeout))
                    process.Kill();
            }
        }
    }
}
