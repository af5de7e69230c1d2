/*
 * Dispatches the dkl command line. It holds a named mutex to detect another running instance,
 * loads and checks a license file, and enforces the instance limit. It then routes to the FastCGI
 * server, a license display, a license generator or the script interpreter. The mutex is taken
 * before any argument check and released in the finally block on every exit path, including the
 * early returns. readLicense must run before the instance check and before the license is handed
 * to the FastCGI side, since both read the shared static LicenseInfo.
 */
using CaltafenFastCGI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace dkl
{
    class Program
    {
        /// <summary>
        /// Processes that open a mutex with this name see each other as running instances.
        /// </summary>
        static string MutexName = "4f115VXADKLV1f59b7a4106c";



        // Licencia
        static Caltafen.License LicenseInfo = null;

        // LIC KEY
        static string LicKey = "LICENSE_KEY_PLACEHOLDER";


        public static async Task Main(string[] args)
        {
            System.Threading.Mutex m = null;

            try
            {
                bool isAppCreated = false;
                m = new System.Threading.Mutex(true, MutexName, out isAppCreated);
                // The constructor reports true only when it created the mutex, so after inverting,
                // isAppCreated is true when another instance already holds this name.
                isAppCreated = !isAppCreated;

                if (args.Length < 1)
                {
                    Console.WriteLine("Caltafen");
                    Console.WriteLine("-----------");
                    Console.WriteLine("");
                    Console.WriteLine("Debe indicar al menos un argumento en la línea de comando.");
                    Console.WriteLine("Por ejemplo:");
                    Console.WriteLine(" - Para ejecutar un programa");
                    Console.WriteLine("      dkl programa.dkl [-opciones del intérprete]");
                    Console.WriteLine("");
                    Console.WriteLine(" - Para iniciar el servicio de FastCGI con la configuración predeterminada");
                    Console.WriteLine("      dkl -fastcgi");
                    Console.WriteLine("");
                    Console.WriteLine(" - Para iniciar el servicio de FastCGI con un archivo de configuración");
                    Console.WriteLine("      dkl -fastcgi archivo_configuracion.json");
                    Console.WriteLine("");
                    Console.WriteLine(" - Para consultar la licencia del servidor");
                    Console.WriteLine("      dkl -license");
                    return;
                }


                // Control de licencia
                readLicense();
                // Only a valid license with Instances of 2 or more lets a second instance
                // continue. With no license, or with Instances of 1, an already running instance
                // makes this one throw, and the outer catch prints the message.
                if (LicenseInfo != null) { if (LicenseInfo.Instances < 2 && isAppCreated) throw new Exception("Too many Instances, check license."); }
                else { if (isAppCreated) throw new Exception("Too many Instances, check license."); }


                // VALIDAR COMO INICIAR EL SOFTWARE
                if (ExistArg(args, "-fastcgi"))
                    {
                    // El servidor fue iniciado en modo FASTCGI


                    CaltafenFastCGI.Program.LicKey = LicKey;
                    // The FastCGI side reads the key and license from its own static fields, so
                    // they must be set before its Main runs. The -fastcgi flag is stripped, so a
                    // following configuration path becomes its first argument.
                    CaltafenFastCGI.Program.LicenseInfo = LicenseInfo;
                    await CaltafenFastCGI.Program.Main(RemoveArg(args, "-fastcgi"));
                }
                else
                {
                    if (ExistArg(args, "-license"))
                    {
                        showLicense();
                        return;
                    }

                    if (ExistArg(args, "-gen"))
                    {
                        try
                        {
                            // The positions after -gen are the key, the license text and an input
                            // file path, so -gen must come first. Fewer than four arguments or an
                            // unreadable file land in the catch and print Error.
                            genLicense(args[1], args[2], args[3]);
                            return;
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Error");
                        }
                        return;
                    }

                    // El servidor se iniciará en modo ejecución
                    Caltafen.Program.Run(args);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // ReleaseMutex throws when this process does not own the mutex, as when another
                // instance created it, and m is null if construction failed; both cases are
                // swallowed.
                try { m.ReleaseMutex(); } catch (Exception) { }
                try { m.Dispose(); } catch (Exception) { }
            }
        }


        static void readLicense()
        {
            try
            {
                // Any failure reading or decoding the license file leaves LicenseInfo null, which
                // the rest of Program treats as having no license.
                LicenseInfo = new Caltafen.License(Caltafen.License.Read(LicKey, File.ReadAllText(Caltafen.License.LicenseFile)));
                if (LicenseInfo.Data == null) LicenseInfo = null;
                // A license with no data, or with an expiry earlier than the current local time,
                // is discarded.
                if (LicenseInfo != null) { if (LicenseInfo.Expires < DateTime.Now) LicenseInfo = null; }
            }
            catch (Exception)
            {
            }
        }


        static void genLicense(string key, string lic, string file)
        {
            var data = File.ReadAllText(file);
            Console.WriteLine(Caltafen.License.Write(data, key, lic));
        }


        static void showLicense()
        {
            Console.WriteLine("");
            Console.WriteLine("Caltafen");
            if (LicenseInfo == null)
            {
                Console.WriteLine("Ninguna licencia instalada.");
            }
            else
            {
                Console.WriteLine("Información de licencia");
                Console.WriteLine("");

                foreach (var item in LicenseInfo.Data)
                {
                    // Entries with a null value are skipped; the others print as Key:Value.
                    if (item.Value != null) Console.WriteLine(item.Key + ":" + item.Value.ToString());
                }

                Console.WriteLine("");
                Console.WriteLine("");
            }
        }


        static string[] RemoveArg(string[] args, string value)
        {
            List<string> res = new List<string>();
            // The comparison is trimmed and case-insensitive and removes every match, so
            // {"-FastCGI", "conf.json"} with "-fastcgi" yields {"conf.json"}.
            for (int i = 0; i < args.Length; i++) if (args[i].Trim().ToLower() != value.Trim().ToLower()) res.Add(args[i]);
            return res.ToArray();
        }


        static bool ExistArg(string[] args, string value)
        {
            // A flag matches at any position, using the same trimmed, lower-cased comparison as
            // RemoveArg.
            for (int i = 0; i < args.Length; i++) if (args[i].Trim().ToLower() == value.Trim().ToLower()) return true;
            return false;
        }
    }
}
