/*
 * Runs the built Caltafen and dkl programs as child processes for tests. Root walks up from the
 * test binary folder to the one holding Caltafen.sln, and Exe builds the executable path under
 * that root using the same build configuration as the tests. RunScript makes a fresh temporary
 * folder, writes prog.dkl with Header in front of the body, and passes that file as the first
 * argument. Program feeds standard input, collects standard output and normalizes its line
 * endings. Script, ScriptWithInput and DklScript are the entry points into that path.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Caltafen.Tests
{
    /// <summary>
    /// Starts the built programs on scripts written to a temporary folder and returns their output.
    /// </summary>
    public static class Run
    {
        public static string Root
        {
            get
            {
                var dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Caltafen.sln"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static string Exe(string part, string name)
        {
            // Takes the configuration name from the folder above the test output folder; for a
            // base directory ending in bin/Debug/net10.0/, trimming the trailing separator and
            // taking Parent gives "Debug".
            var config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            // No file extension is added, so name must match the built file exactly.
            return Path.Combine(Root, part, "bin", config, "net10.0", name);
        }

        public static string Caltafen => Exe("Caltafen", "Caltafen");
        public static string Dkl => Exe("dkl", "dkl");

        public static string Folder()
        {
            // The GUID in "N" format gives each call its own folder, so concurrent tests never
            // share files; nothing here removes these folders.
            var dir = Path.Combine(Path.GetTempPath(), "caltafen-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs the program in a folder and returns what it wrote on standard output.
        /// </summary>
        public static string Program(string exe, string folder, string input, params string[] args)
        {
            var info = new ProcessStartInfo(exe) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            foreach (var a in args) info.ArgumentList.Add(a);
            using (var p = System.Diagnostics.Process.Start(info))
            {
                // Standard input is written and then closed before output is read, so a program
                // reading to end of input gets an end marker instead of waiting forever; null
                // input sends nothing.
                p.StandardInput.Write(input ?? "");
                p.StandardInput.Close();
                // ReadToEnd returns only once the program closes its output, so the 120-second
                // wait below starts after that point.
                var output = p.StandardOutput.ReadToEnd();
                // Kill(true) ends the whole process tree before the timeout is reported with the
                // executable path.
                if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException(exe); }
                // Converting CRLF to LF lets expected strings in tests use "\n" on every platform.
                return output.Replace("\r\n", "\n");
            }
        }

        /// <summary>
        /// Writes the script with the language header and runs it with Caltafen.
        /// </summary>
        public static string Script(string body, params string[] args)
        {
            // A null input reaches Program, where it is sent as empty standard input.
            return ScriptWithInput(null, body, args);
        }

        public static string ScriptWithInput(string input, string body, params string[] args)
        {
            return RunScript(Caltafen, input, body, args);
        }

        /// <summary>
        /// Writes the script with the language header and runs it with dkl.
        /// </summary>
        public static string DklScript(string body, params string[] args)
        {
            // dkl always runs with empty standard input.
            return RunScript(Dkl, null, body, args);
        }

        /// <summary>
        /// Writes the script with the language header to prog.dkl in a new folder and runs the program on it.
        /// </summary>
        static string RunScript(string exe, string input, string body, string[] args)
        {
            var folder = Folder();
            // Header ends with a newline, so the body starts on its own line after the keyword
            // definitions.
            File.WriteAllText(Path.Combine(folder, "prog.dkl"), Header + body);
            // The script file name goes first, followed by the caller's arguments in order.
            var all = new string[args.Length + 1];
            all[0] = "prog.dkl";
            args.CopyTo(all, 1);
            return Program(exe, folder, input, all);
        }

        /// <summary>
        /// Keywords for the sentences, as a script brings them.
        /// </summary>
        public const string Header = @"#def let(var, expression) ""dkli-let""
#pattern let ""let '$var' = '&expression'""
#def ref(var, expression) ""dkli-ref""
#pattern ref ""ref '$var' = '&expression'""
#def call(expression) ""dkli-call""
#pattern call ""call '&expression'""
#def if(test) ""dkli-if""
#pattern if ""if '&test'""
#def elseif(test) ""dkli-elseif""
#pattern elseif ""elseif '&test'""
#def else ""dkli-else""
#pattern else ""else""
#def while(test) ""dkli-while""
#pattern while ""while '&test'""
#def for(var, start, test, step) ""dkli-for""
#pattern for ""for '$var' = '&start' ; '&test' ; '&step'""
#def repeat(times) ""dkli-repeat""
#pattern repeat ""repeat '&times'""
#def break ""dkli-break""
#pattern break ""break""
#def function(name, args) ""dkli-function""
#pattern function ""function '$name' ( '&args' )""
#def return(expression) ""dkli-return""
#pattern return ""return '&expression'""
#def switch(expression) ""dkli-switch""
#pattern switch ""switch '&expression'""
#def case(expression) ""dkli-case""
#pattern case ""case '&expression'""
#def default ""dkli-default""
#pattern default ""default""
#def catch ""dkli-exception-handler""
#pattern catch ""catch""
#def new(var) ""dkli-new-record""
#pattern new ""new '$var'""
#def using(var) ""dkli-using-record""
#pattern using ""using '$var'""
#def set(key, expression) ""dkli-set-record-member""
#pattern set ""set '@key' = '&expression'""
#def get(var, object, key) ""dkli-get-record-value""
#pattern get ""get '$var' = '$object' '@key'""
#def member(member) ""dkli-record-member""
#pattern member ""member '@member'""
#def text(var) ""dkli-text""
#pattern text ""text '$var'""
#def include(file) ""dkli-include""
#pattern include ""include '&file'""
";
    }
}
