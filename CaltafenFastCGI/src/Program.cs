/*
 * Starts the FastCGI server: it loads settings from a JSON file, fills in defaults, caps
 * concurrency by the license, configures the Caltafen interpreter and hands each request to
 * ProcHandler.RequestHandler. The configs dictionary and LicenseInfo are static and read by
 * ProcHandler on every request, and readLicense replaces LicenseInfo when ProcHandler finds it
 * expired.
 */
using System;
using AsyncFastCGI;
using Caltafen.Serialize;
using System.Collections.Generic;
using Caltafen;
using System.IO;

namespace CaltafenFastCGI
{
    public class Program
    {
        private static string default_ConfigFile = "fastcgi.json";
        public static IDictionary<string, object> configs = null;

        public static License LicenseInfo { get; set; }

        /// <summary>
        /// Set through LicKey's setter and used by readLicense as the key passed to License.Read.
        /// </summary>
        private static string licKey = "";
        public static string LicKey
        {
            set
            {
                licKey = value;
            }
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Reloads LicenseInfo from License.LicenseFile. An exception, such as a missing file, is
        /// thrown before the assignment and swallowed, leaving the previous license; a result with
        /// null Data also falls back to the previous one when there was one.
        /// </summary>
        internal static void readLicense()
        {
            try
            {
                License old = LicenseInfo;
                LicenseInfo = new License((IDictionary<string, object>)License.Read(licKey, File.ReadAllText(License.LicenseFile)));
                if (LicenseInfo.Data == null && old != null) LicenseInfo = old;
            }
            catch (Exception) { }
        }

        public static async System.Threading.Tasks.Task Main(string[] args)
        {
            //load configs from file
            string config_file = default_ConfigFile;
            // A first argument is used only if it names an existing file; otherwise fastcgi.json
            // is tried, and if that is missing too the defaults below apply alone.
            if (args.Length > 0)
                if (File.Exists(args[0]))
                    config_file = args[0];

            if (File.Exists(config_file))
                configs = (IDictionary<string, object>)JSON.From(File.ReadAllText(config_file));

            //defaults
            if (configs == null) configs = new Dictionary<string, object>();
            if (!configs.ContainsKey("controller")) configs["controller"] = "http.dkl";
            if (!configs.ContainsKey("port")) configs["port"] = 9090;
            if (!configs.ContainsKey("address")) configs["address"] = "0.0.0.0";
            if (!configs.ContainsKey("max_concurrent_requests")) configs["max_concurrent_requests"] = 256;
            // The cap comes after the default, so even the default 256 is reduced: with
            // Connections 50 the server allows 50 concurrent requests. Without a license the
            // configured value is ignored and License.DefaultMaxConnections is used.
            if (LicenseInfo != null)
            {
                int mx = Convert.ToInt32(configs["max_concurrent_requests"]);
                if (mx > LicenseInfo.Connections) configs["max_concurrent_requests"] = LicenseInfo.Connections;
            }
            else configs["max_concurrent_requests"] = License.DefaultMaxConnections;
            if (!configs.ContainsKey("connection_timeout")) configs["connection_timeout"] = 10000;
            if (!configs.ContainsKey("max_header_size")) configs["max_header_size"] = 16384;
            if (!configs.ContainsKey("caltafen_args")) configs["caltafen_args"] = "-ninja";

            // Always true, since a default was just set; the string is split on single spaces into
            // Caltafen arguments, after the controller, which LoadArguments takes as the source file.
            if (configs.ContainsKey("caltafen_args"))
            {
                List<string> caltafen_args = new List<string> { configs["controller"].ToString() };
                caltafen_args.AddRange((configs["caltafen_args"] ?? "").ToString().Split(' '));
                // These settings are stored in Caltafen.Program.settings before any request runs
                // the controller.
                Caltafen.Program.settings = Caltafen.Settings.LoadArguments(caltafen_args.ToArray());
            }

            //http server
            Client client = new Client();
            client.SetPort(Convert.ToInt32(configs["port"]));
            client.SetBindAddress(configs["address"].ToString());
            client.SetMaxConcurrentRequests(Convert.ToInt32(configs["max_concurrent_requests"]));
            client.SetConnectionTimeout(Convert.ToInt32(configs["connection_timeout"]));
            client.SetMaxHeaderSize(Convert.ToInt32(configs["max_header_size"]));
            // Every request is routed to ProcHandler.RequestHandler; Main's task finishes only
            // when StartAsync's does.
            client.RequestHandler = new Client.RequestHandlerDelegate(ProcHandler.RequestHandler);
            await client.StartAsync();
        }
    }
}
