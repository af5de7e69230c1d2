using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;


namespace Caltafen
{
    public class GTUtils
    {
        public static string dklgt_main_template = "dklgt/main-template";
        public static string dklgt_output_file = "dklgt/output-file";
        public static string ConfigFileName = "dkleditor.dkcfg";
        public static string dklgt_prefix = "dklgt/";

        public static string DefaultConfigFile { get { return System.IO.Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), GTUtils.ConfigFileName); } }
        public static string DKLPath { get {
#if __UNIX__
                    return Path.Combine("/usr/share/dkl");
#else
                    return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Talnoza", "machine", "dkl");
#endif
            } }
        public static string CurrentConfigFile { get { return Path.Combine(DKLPath, GTUtils.ConfigFileName); } }

        public static List<string> KnowedPaths()
        {
            List<string> actualPaths = new List<string>();
            if (!File.Exists(CurrentConfigFile)) return actualPaths;
            Document Doc = new Document();
            Doc.LoadFile(CurrentConfigFile);
            foreach (var item in Doc.Root.Childs)
            {
                if (item is Element)
                {
                    Element element = (Element)item;
                    if (element.Name == "dkl:setting")
                    {
                        if (element.Attributes.ContainsKey("var"))
                            if (element.Attributes["var"] == "path")
                                if (element.Attributes.ContainsKey("value"))
                                    actualPaths.Add(element.Attributes["value"]);
                    }
                }
            }

            return actualPaths;
        }
        public static SourceObject sourceObjectFromDKLElement(Processor proc, Element element)
        {
            SourceObject result = new SourceObject();
            result.Properties["@@_name"] = element.Name;

            foreach (var j in element.Attributes) result.Properties[j.Key] = j.Value;
           
            foreach (var item in element.Childs)
                if (item.Type == childTypes.Node)
                {
                    var aux = sourceObjectFromDKLElement(proc, (Element)item);
                    aux.Parent = result;
                    result.Objects[Guid.NewGuid().ToString("N")] = aux;
                }
            foreach (var j in element.Meta_Attributes){
                if(j.Key!=GTUtils.dklgt_main_template && j.Key != GTUtils.dklgt_output_file)
                    if(j.Key.IndexOf(GTUtils.dklgt_prefix) == 0)
                    proc.GlobalMarks[j.Key.Substring(dklgt_prefix.Length)] = j.Value;
            }
            return result;
        }
    }
}
