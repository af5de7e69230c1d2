/*
 * Loads DKL source, performs it, and prints or saves the result as XML. Main and Run(string[])
 * register an assembly resolver once and turn the arguments into a static Settings through
 * Settings.LoadArguments. They then load and perform the source through Document, optionally pass
 * it to a GT step named by a root meta attribute, and write the output and a log. RunCode and
 * Run(file,...) reuse the same static settings, creating defaults when none were loaded. Print
 * shows messages according to the hide flags and appends every one to an in-memory log.
 */
using Caltafen.MetaData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Runtime.Loader;

namespace Caltafen
{
    
    public class Program
    {
        /// <summary>
        /// Parses code held in a string rather than a file; with JustParse the parsed document is
        /// returned as XML without Perform, and no main-template step runs here.
        /// </summary>
        public static string RunCode(string code, string GlobalVarId, object Data)
        {
            // The flag stops the resolver from being added more than once across these entry
            // points.
            if (!assembly_loader_event_handler_defined)
            {
                AssemblyLoadContext.Default.Resolving += Default_Resolving;
                assembly_loader_event_handler_defined = true;
            }
            Document Doc = new Document();
            // When no arguments were loaded, defaults are created lazily: UTF-8 with BOM and every
            // flag off.
            if (settings == null) settings = new Settings();
            Doc.Load(code);
            if (!settings.JustParse) Doc = Doc.Perform(GlobalVarId, Data);            
            return Doc.GetXml();
        } 
        /// <summary>
        /// Loads the file with settings.Encoding, or with UTF-8 when that is null, performs it
        /// unless JustParse is set, and returns its XML.
        /// </summary>
        public static string Run(string file, string GlobalVarId, object Data) {
            if (!assembly_loader_event_handler_defined)
            {
                AssemblyLoadContext.Default.Resolving += Default_Resolving;
                assembly_loader_event_handler_defined = true;
            }
            string Result = "";
            Document Doc = new Document();
                if (settings == null) settings = new Settings();                
                Doc.LoadFile(file, settings.Encoding ?? Encoding.UTF8);                
                if (!settings.JustParse) Doc = Doc.Perform(GlobalVarId, Data);                
            Result = Doc.GetXml();
            // When the root carries the main-template meta attribute, the Code of a GT instance,
            // after Do with that attribute's value, replaces the XML as the result.
            if (Doc.Root != null) if (Doc.Root.Meta_Attributes.ContainsKey(GTUtils.dklgt_main_template))
                {
                    GT instance = new GT();
                Print("Aplicando plantilla: " + Doc.Root.Meta_Attributes[GTUtils.dklgt_main_template], false);
                    instance.Do(Doc, Doc.Root.Meta_Attributes[GTUtils.dklgt_main_template]);
                    Result = instance.Code;
                }
            return Result;
        }
        /// <summary>
        /// Command-line flow; exceptions raised inside it are caught and printed as critical, so
        /// they don't reach Main.
        /// </summary>
        public static void Run(string[] args)
        {
            if (!assembly_loader_event_handler_defined)
            {
                AssemblyLoadContext.Default.Resolving += Default_Resolving;
                assembly_loader_event_handler_defined = true;
            }
            try
            {
                string Result = "";
                if (args.Length < 1) {
                    //Si el programa recibe cero argumentos, se ejecutará un archivo con el nombre "autorun.cml"                    
                    var autorunFilename = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "autorun.cml");
                    if (File.Exists(autorunFilename))
                    {
                        // Each line of autorun.cml becomes one argument, the first being the
                        // source file.
                        args = File.ReadAllLines(autorunFilename);
                    }
                    else throw new Exception("Argumentos inválidos, debe indicar al menos el archivo de código fuente.");
                }
                // Stored in the static field so that Print, PrintDeps, RunCode and Run(file,...)
                // all see the same settings.
                settings = Settings.LoadArguments(args);
                // With encoding not-set, the console keeps its own encoding.
                if (settings.Encoding != null) Console.OutputEncoding = settings.Encoding;
                DateTime time1 = System.DateTime.Now;
                Print("Iniciado " + time1.ToString(),false);
                Print("ID de ejecución: " + settings.Id, false);
                // The executable's folder is added to Document.Paths only if it isn't already
                // there.
                if(!Document.Paths.Contains(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName))) Document.Paths.Add(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
                // The settings object itself is passed as Data under the id "_run_settings".
                Result = Run(settings.SourceCodeFile,"_run_settings",  settings);
                // The else belongs to the inner if, so when output is shown, -deps prints the
                // dependency list instead of the result.
                if (!settings.HideSTDOut) if(settings.ScanDeps) PrintDeps();else Console.WriteLine(Result);
                if (string.IsNullOrWhiteSpace(settings.OutputFile) == false)
                {                   
                    // A missing output folder is created; a bare file name has an empty directory
                    // part and is written to the current folder.
                    var path_output = Path.GetDirectoryName(settings.OutputFile);
                    if (!string.IsNullOrWhiteSpace(path_output))
                        if (!Directory.Exists(path_output))
                            Directory.CreateDirectory(path_output);
                    Print("Output: " + settings.OutputFile, false);
                    // With not-set, the null Encoding falls back here to Encoding.Default, but
                    // reading in Run falls back to UTF-8.
                    File.WriteAllText(settings.OutputFile, Result, settings.Encoding ?? Encoding.Default);
                }
                
                if (string.IsNullOrWhiteSpace(settings.LogFile) == false)
                {
                    var path_output = Path.GetDirectoryName(settings.LogFile);
                    if (!string.IsNullOrWhiteSpace(path_output))
                        if (!Directory.Exists(path_output))
                            Directory.CreateDirectory(path_output);

                    Print("Log: " + settings.LogFile, false);
                    // Saves every Print message so far, hidden or not, including the "Log:" line
                    // just above; the finishing time lines come later and are not in the file.
                    File.WriteAllText(settings.LogFile, log.ToString(), settings.Encoding ?? Encoding.Default);
                }
                DateTime time2 = System.DateTime.Now;
                Print("Terminado " + time2.ToString(), false);
                Print((time2 - time1).ToString(), false);
            }
            catch (DKLException ex) {
                // Under -deps the include list is still printed, followed by "##", before the
                // error.
                if (settings != null && settings.ScanDeps)
                {
                    PrintDeps();
                    Console.WriteLine("##");
                }
                // A DKLException is printed with its full ToString, while other exceptions print
                // only their message.
                Print(ex.ToString(), true);
            }
            catch (Exception ex) {
                if (settings != null && settings.ScanDeps)
                {
                    PrintDeps();
                    Console.WriteLine("##");
                }
                Print(ex.Message, true);
            }

            

        }

        /// <summary>
        /// Writes one tab-separated line per include: file name, full path, Founded or Not found,
        /// line in parentheses, and the including source's file name. -hide-log hides the
        /// ##Includes and ## framing lines, and settings must already be loaded.
        /// </summary>
        private static void PrintDeps() {

            if(!settings.HideLog)
            Console.WriteLine("##Includes");            

            foreach (var item in settings.Includes)
            {
                Console.Write(Path.GetFileName(item.FileName) + "\t");
                Console.Write(item.FullPath+"\t");
                Console.Write((item.Founded ? "Founded" : "Not found") + "\t");
                Console.Write("(" + item.Line.ToString() +")\t");
                Console.Write(Path.GetFileName(item.Source));
                Console.WriteLine();
            }
            if (!settings.HideLog)
            Console.WriteLine("##");
        }
        /// <summary>
        /// Collects every Print message for the -log file.
        /// </summary>
        static StringBuilder log = new StringBuilder();
        /// <summary>
        /// Shared by all entry points, and RunCode and Run(file,...) create defaults when it is
        /// still null.
        /// </summary>
        public static Settings settings = null;
        static void Main(string[] args)
        {
            if (!assembly_loader_event_handler_defined)
            {
                AssemblyLoadContext.Default.Resolving += Default_Resolving;
                assembly_loader_event_handler_defined = true;
            }
            Run(args);
            Environment.Exit(0);
        }
        static bool assembly_loader_event_handler_defined = false;
        /// <summary>
        /// Called by the default load context for an assembly it can't find; it looks for Name.dll
        /// in the executing assembly's folder.
        /// </summary>
        private static Assembly Default_Resolving(AssemblyLoadContext arg1, AssemblyName arg2)
        {
            // arg2.name does not have the ext... A name not in the folder is left to other resolvers.
            string file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), arg2.Name+".dll");
            return File.Exists(file) ? Assembly.LoadFile(file) : null;
        }

        /// <summary>
        /// With no settings every message is shown. Otherwise, without -hide-log everything shows
        /// except critical messages under -hide-critical, and with -hide-log only critical messages
        /// show unless -hide-critical is set. For example, -ninja sets HideLog, so only errors
        /// reach the console.
        /// </summary>
        static void Print(string txt,bool critical = false)
        {
            if (settings != null)
            {
                if (!settings.HideLog)
                {
                    if(!critical || !settings.HideCritical)
                               Console.WriteLine(txt);
                }
                else {
                    if (!settings.HideCritical & critical) Console.WriteLine(txt);
                }
            }
            else Console.WriteLine(txt);
            log.AppendLine(txt);
        }
    }

    /// <summary>
    /// Options for one run, filled by LoadArguments from the command-line flags.
    /// </summary>
    public class Settings
    {
        public string DebugProgName { get; set; }
        /// <summary>
        /// Archivo de código fuente
        /// </summary>
        public string SourceCodeFile { get; set; }

        /// <summary>
        /// When set, Perform is skipped and the parsed document is what gets returned.
        /// </summary>
        public bool JustParse { get; set; }

        /// <summary>
        /// Archivo de salida
        /// </summary>
        public string OutputFile { get; set; }
        /// <summary>
        /// Used to read the source in Run, for the console, and for the output and log files; null,
        /// from not-set, lets each use its own fallback.
        /// </summary>
        public Encoding Encoding { get; set; }
        /// <summary>
        /// Ocultar consola.
        /// </summary>
        public bool HideSTDOut {get;set;}
        /// <summary>
        /// Ocultar consola.
        /// </summary>
        public bool HideLog { get; set; }
        /// <summary>
        /// Registro final.
        /// </summary>
        public string LogFile { get; set; }
        public string Id { get; set; }
        public bool HideCritical { get; set; }
        public bool SkipNotFoundIncludes { get; set; }
        public bool SkipAllIncludes { get; set; }
        /// <summary>
        /// Holds all raw arguments, source file included.
        /// </summary>
        public List<string> Arguments { get; set; }
        public bool StepByStep { get; set; }

        public bool ScanDeps { get; set; }

        private List<IncludeFile> _includes;
        /// <summary>
        /// Created on first access, so it is never null.
        /// </summary>
        public IList<IncludeFile> Includes
        {
            get {
                if (_includes == null) _includes = new List<IncludeFile>();
                return _includes;
            }
        }
        public Settings()
        {
            // UTF-8 with a byte order mark unless -encoding says otherwise.
            Encoding = new System.Text.UTF8Encoding(true);
        }
        /// <summary>
        /// args must hold at least one element, and args[0] is always the source file. The rest are
        /// flags matched case-insensitively, later ones overriding earlier ones, and unknown names
        /// are ignored.
        /// </summary>
        public static Settings LoadArguments(string[] args)        
        {
            Settings settings = new Settings();
            settings.SourceCodeFile = args[0];
            // A name without an extension gets ".dkl", and a trailing dot opts out: "prog" becomes
            // "prog.dkl", while "prog." becomes "prog..dkl" and then "prog".
            if (string.IsNullOrWhiteSpace(Path.GetExtension(settings.SourceCodeFile)))
            {
                settings.SourceCodeFile += ".dkl";
                if (settings.SourceCodeFile.IndexOf("..dkl") > 0) settings.SourceCodeFile = settings.SourceCodeFile.Replace("..dkl", "");
            }
            settings.Arguments = new List<string>(args);
            int i = 1;
            while(i < args.Length)
            {
                string argument = args[i].Trim();
                string argName = "";
                string argValue = "";

                // Blank arguments are skipped.
                if (string.IsNullOrWhiteSpace(argument)) { }
                else {

                    // The name ends at the first ':' and the value is the whole rest, so a value
                    // such as a drive path keeps its own colons.
                    if (argument.IndexOf(':') > 0)
                    {
                        argName = argument.Split(':')[0];
                        argValue = argument.Split(':', 2)[1];
                    }
                    else argName = argument;

                    // A flag without ':' has an empty value, so "-output" alone sets an empty
                    // OutputFile, which counts as unset.
                    switch (argName.Trim().ToLower())
                    {
                        case "-id":
                            settings.Id = argValue.Trim(); break;
                        case "-stepbystep":
                            settings.StepByStep = true; break;
                        case "-debugfile":
                            settings.DebugProgName = argValue; break;
                        case "-parse": settings.JustParse = true; break;
                        case "-output":settings.OutputFile = argValue; break;
                        case "-hide-critical":settings.HideCritical = true;break;
                        case "-hide-output": settings.HideSTDOut = true;break;
                        case "-hide-log":settings.HideLog = true;break;
                        case "-ninja":
                            settings.HideLog = true;
                            settings.HideSTDOut = true;
                            break;
                        case "-encoding":
                            // An unrecognized name leaves the current encoding unchanged, and
                            // not-set clears it to null.
                            switch (argValue.ToLower())
                            {
                                case "utf8": settings.Encoding = System.Text.Encoding.UTF8; break;
                                case "default": settings.Encoding = System.Text.Encoding.Default; break;
                                case "utf8bom": settings.Encoding = new UTF8Encoding(true); break;
                                case "utf7": settings.Encoding = System.Text.Encoding.UTF7 ; break;
                                case "utf32": settings.Encoding = System.Text.Encoding.UTF32; break;
                                case "unicode": settings.Encoding = System.Text.Encoding.Unicode; break;
                                case "ascii": settings.Encoding = System.Text.Encoding.ASCII ; break;
                                case "not-set": settings.Encoding = null; break;
                            }
                            break;
                        case "-log": settings.LogFile = argValue; break;
                        case "-scandeps":
                        case "-deps":
                            settings.ScanDeps = true;settings.JustParse = true;settings.SkipNotFoundIncludes = true;
                            break;//implica "-skip-not-found-includes" y "-parse"
                        case "-skip-not-found-includes":settings.SkipNotFoundIncludes = true;break;
                        case "-skip-all-includes": settings.SkipAllIncludes = true; break;
                    }
                }
                i++;
            }
            if (string.IsNullOrWhiteSpace(settings.Id)) settings.Id = Guid.NewGuid().ToString("N");

            // For example, -id:build7 with -output:out/@id.xml writes out/build7.xml.
            if (!string.IsNullOrWhiteSpace(settings.OutputFile)) settings.OutputFile = settings.OutputFile.Replace("@id", settings.Id);

            if (!string.IsNullOrWhiteSpace(settings.LogFile)) settings.LogFile = settings.LogFile.Replace("@id", settings.Id);

            return settings;
        }
    }
}
