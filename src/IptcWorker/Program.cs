/*
 * Runs a one-client named-pipe worker that reads image file paths one per line, extracts IPTC tags
 * from each with MetadataExtractor, and writes exactly one reply line per request. A reply is
 * "OK:" plus the result as JSON, or "ERR:" plus the exception message. The loop ends on "exit" or
 * when the client closes the pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using MetadataExtractor;
using Newtonsoft.Json;

namespace IptcWorker
{
    internal class Program
    {
        /// <summary>
        /// These tags are left out of both the text and the keywords.
        /// </summary>
        private static readonly string[] _ignoredTags = { "Coded Character Set", "Application Record Version" };

        private static void Main(string[] args)
        {
            // The pipe name is the first argument; with none, the process exits at once.
            if (args.Length == 0) return;
            
            using (var server = new NamedPipeServerStream(args[0], PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None))
            {
                server.WaitForConnection();
                var utf8NoBom = new UTF8Encoding(false);
                using (var reader = new StreamReader(server, utf8NoBom, false, 4096, true))
                using (var writer = new StreamWriter(server, utf8NoBom, 4096, true) { AutoFlush = true })
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line == "exit") break;
                        try
                        {
                            var result = ProcessIptc(line);
                            writer.WriteLine("OK:" + JsonConvert.SerializeObject(result));
                        }
                        catch (Exception ex)
                        {
                            // Line breaks become spaces so a multi-line message cannot break the
                            // one-line-per-reply framing.
                            writer.WriteLine("ERR:" + ex.Message.Replace('\r', ' ').Replace('\n', ' '));
                        }
                    }
                }
            }
        }

        private static IptcResult ProcessIptc(string path)
        {
            var sb = new StringBuilder();
            var keywords = new List<string>();
            var directories = ImageMetadataReader.ReadMetadata(path);
            var iptcDirs = directories.Where(d => d.Name == "IPTC");

            foreach (var dir in iptcDirs)
            {
                foreach (var tag in dir.Tags)
                {
                    if (string.IsNullOrEmpty(tag.Description) || _ignoredTags.Contains(tag.Name)) continue;
                    // Keywords also go into the text. A description of "sea; sun;" yields "sea"
                    // and "sun".
                    if (tag.Name == "Keywords")
                        keywords.AddRange(tag.Description.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()));
                    sb.AppendLine($"{tag.Name}: {tag.Description}");
                }
            }
            return new IptcResult { IptcText = sb.ToString(), Keywords = keywords };
        }
    }
}
