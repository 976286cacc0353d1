/*
 * Writes a two-page PDF with PdfPig and sends PdfWorker single-line JSON requests through
 * WorkerClient. It checks the page count and the text of both pages, the text limit, the exit
 * command, and that failed requests leave the worker serving.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace SolreVia.Tests
{
    public class PdfWorkerTests
    {
        private static string MakePdf()
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            builder.AddPage(PageSize.A4).AddText("alpha beta gamma", 12, new PdfPoint(25, 700), font);
            builder.AddPage(PageSize.A4).AddText("delta epsilon", 12, new PdfPoint(25, 700), font);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, builder.Build());
            return path;
        }

        /// <summary>
        /// Fails the test unless the reply is OK, then parses the JSON after the three-character
        /// prefix.
        /// </summary>
        private static JObject Ok(string reply)
        {
            Assert.StartsWith("OK:", reply);
            return JObject.Parse(reply.Substring(3));
        }

        [Fact]
        public void Request_gives_pages_and_text_of_both_pages_and_exit_ends_main()
        {
            using (var client = new WorkerClient("PdfWorker"))
            {
                // Formatting.None keeps the JSON on one line, since the worker reads one request
                // per line.
                JObject result = Ok(client.Ask(new JObject { ["Path"] = MakePdf() }.ToString(Newtonsoft.Json.Formatting.None)));
                Assert.Equal(2, (int)result["NumberOfPages"]);
                Assert.Contains("alpha", (string)result["Content"]);
                Assert.Contains("epsilon", (string)result["Content"]);

                client.Ask("exit");
                // Join returns true only if the worker's Main has returned within five seconds of
                // the exit request.
                Assert.True(client.Worker.Join(5000));
            }
        }

        [Fact]
        public void Text_limit_ends_content_with_dots_before_the_second_page()
        {
            using (var client = new WorkerClient("PdfWorker"))
            {
                // The first page's text alone is longer than 10 characters, so the cut comes
                // within it and no text from the second page appears.
                var request = new JObject { ["Path"] = MakePdf(), ["TextLimitEnabled"] = true, ["TextLimitSize"] = 10 };
                string content = (string)Ok(client.Ask(request.ToString(Newtonsoft.Json.Formatting.None)))["Content"];
                Assert.EndsWith("...", content);
                Assert.DoesNotContain("delta", content);
            }
        }

        [Fact]
        public void Missing_or_locked_file_gives_one_err_line_and_the_worker_goes_on()
        {
            string locked = MakePdf();
            using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (var client = new WorkerClient("PdfWorker"))
            {
                Assert.StartsWith("ERR:", client.Ask("{\"Path\":\"/no/such/file.pdf\"}"));
                // The JSON escapes put CR and LF inside the path; the reply still ends with the
                // path's tail, so the error reply stayed one line for ReadLine.
                Assert.EndsWith("b.pdf", client.Ask("{\"Path\":\"/no/a\\r\\nb.pdf\"}"));
                // Opening a file that another stream holds unshared throws an IOException.
                Assert.StartsWith("ERR:", client.Ask(new JObject { ["Path"] = locked }.ToString(Newtonsoft.Json.Formatting.None)));
                // A good request after the three failures must still get an OK reply.
                Ok(client.Ask(new JObject { ["Path"] = MakePdf() }.ToString(Newtonsoft.Json.Formatting.None)));
            }
        }
    }
}
