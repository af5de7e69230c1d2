using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Caltafen
{
    /// <summary>
    /// Template generator: applies a template to a document's element tree with Processor and
    /// keeps the generated code.
    /// </summary>
    public class GT
    {
        public string Code { get; set; }

        /// <summary>
        /// Loads a DKL file and applies the template to it; an empty template name takes the
        /// file's own dklgt/main-template.
        /// </summary>
        public void Do(string file, string template)
        {
            Document doc = new Document();
            doc.LoadFile(file, Program.settings?.Encoding ?? Encoding.UTF8);
            Do(doc, template);
        }

        public void Do(Document doc, string template)
        {
            if (doc.Root == null) throw new Exception("El documento no tiene un elemento raíz");
            if (string.IsNullOrWhiteSpace(template) && doc.Root.Meta_Attributes.ContainsKey(GTUtils.dklgt_main_template))
                template = doc.Root.Meta_Attributes[GTUtils.dklgt_main_template];
            if (string.IsNullOrWhiteSpace(template)) throw new Exception("Debe indicar la plantilla a aplicar");
            string templateFile = FindTemplate(doc, template);

            Processor processor = new Processor();
            processor.TemplatePath = Path.GetDirectoryName(Path.GetFullPath(templateFile));
            SourceObject source = GTUtils.sourceObjectFromDKLElement(processor, doc.Root);

            string outFile = null;
            if (doc.Root.Meta_Attributes.ContainsKey(GTUtils.dklgt_output_file))
                outFile = doc.Root.Meta_Attributes[GTUtils.dklgt_output_file];
            bool temporary = string.IsNullOrWhiteSpace(outFile);
            if (temporary) outFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                processor.Build(source, templateFile, outFile, Program.settings?.Encoding ?? Encoding.UTF8);
                Code = processor.Result;
            }
            finally
            {
                if (temporary && File.Exists(outFile)) File.Delete(outFile);
            }
        }

        /// <summary>
        /// A template is looked up as given, beside the source file, in the document paths and in
        /// the paths of the machine's configuration.
        /// </summary>
        private static string FindTemplate(Document doc, string template)
        {
            if (File.Exists(template)) return template;
            List<string> places = new List<string>();
            if (!string.IsNullOrWhiteSpace(doc.FileName)) places.Add(Path.GetDirectoryName(Path.GetFullPath(doc.FileName)));
            places.AddRange(Document.Paths);
            places.AddRange(GTUtils.KnowedPaths());
            foreach (string place in places)
                if (File.Exists(Path.Combine(place, template))) return Path.Combine(place, template);
            throw new Exception("No se puede encontrar la plantilla " + template);
        }
    }
}
