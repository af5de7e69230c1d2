// Stand-in for the HttpMultipartParser library, which no registry here serves: only the members
// that CaltafenFastCGI calls, handing the parsing on to Microsoft.AspNetCore.WebUtilities.
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace HttpMultipartParser
{
    public class ParameterPart
    {
        public string Name { get; set; }
        public string Data { get; set; }
    }

    public class FilePart
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public string ContentDisposition { get; set; }
        public Stream Data { get; set; }
    }

    public class MultipartFormDataParser
    {
        public List<ParameterPart> Parameters { get; } = new List<ParameterPart>();
        public List<FilePart> Files { get; } = new List<FilePart>();

        /// <summary>
        /// Reads a multipart/form-data body; the boundary is taken from its first line.
        /// </summary>
        public static MultipartFormDataParser Parse(Stream stream)
        {
            var body = new MemoryStream();
            stream.CopyTo(body);
            body.Position = 0;
            // The stub decodes each part as UTF-8 and always takes the boundary from the body's
            // first line. Unlike the library, it has no overload that takes an encoding or a
            // boundary.
            string boundary = new StreamReader(body, Encoding.UTF8).ReadLine();
            if (boundary == null || !boundary.StartsWith("--")) throw new InvalidDataException("Multipart body without boundary");
            body.Position = 0;

            var result = new MultipartFormDataParser();
            var reader = new MultipartReader(boundary.Substring(2).Trim(), body);
            MultipartSection section;
            while ((section = reader.ReadNextSectionAsync().GetAwaiter().GetResult()) != null)
            {
                var disposition = ContentDispositionHeaderValue.Parse(section.ContentDisposition);
                var data = new MemoryStream();
                section.Body.CopyTo(data);
                string name = HeaderUtilities.RemoveQuotes(disposition.Name).Value;
                if (disposition.FileName.HasValue || disposition.FileNameStar.HasValue)
                {
                    data.Position = 0;
                    result.Files.Add(new FilePart
                    {
                        Name = name,
                        FileName = HeaderUtilities.RemoveQuotes(disposition.FileNameStar.HasValue ? disposition.FileNameStar : disposition.FileName).Value,
                        ContentType = section.ContentType ?? "text/plain",
                        ContentDisposition = section.ContentDisposition,
                        Data = data
                    });
                }
                else
                    result.Parameters.Add(new ParameterPart { Name = name, Data = Encoding.UTF8.GetString(data.ToArray()) });
            }
            return result;
        }
    }
}
