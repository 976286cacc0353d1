/*
 * Builds a minimal JPEG carrying IPTC data, starts IptcWorker's own Main through WorkerClient, and
 * checks its one-line replies. The JPEG gets an OK reply with a JSON result, and a text file gets
 * an ERR reply. Each request line is the bare file path.
 */
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SolreVia.Tests
{
    public class IptcWorkerTests
    {
        /// <summary>
        /// One IPTC dataset is the 0x1C marker, the record and dataset numbers, then the value
        /// length as two big-endian bytes; a 300-byte value gives 0x01, 0x2C.
        /// </summary>
        private static byte[] DataSet(byte record, byte dataSet, byte[] value) =>
            new byte[] { 0x1C, record, dataSet, (byte)(value.Length >> 8), (byte)value.Length }.Concat(value).ToArray();

        /// <summary>
        /// A JPEG holding only an APP13 Photoshop block with one IPTC resource (0x0404).
        /// </summary>
        private static string MakeJpeg()
        {
            byte[] iptc = DataSet(2, 0, new byte[] { 0, 4 })
                .Concat(DataSet(2, 25, Encoding.ASCII.GetBytes("harbour")))
                .Concat(DataSet(2, 25, Encoding.ASCII.GetBytes("boats")))
                .Concat(DataSet(2, 120, Encoding.ASCII.GetBytes("Evening at the pier"))).ToArray();
            // This is resource 0x0404 with an empty, padded name. The size field carries only the
            // low byte of iptc.Length, so the IPTC block must stay under 256 bytes, and an odd
            // length gets one zero pad byte.
            byte[] resource = Encoding.ASCII.GetBytes("8BIM").Concat(new byte[] { 4, 4, 0, 0, 0, 0, 0, (byte)iptc.Length })
                .Concat(iptc).Concat(new byte[iptc.Length % 2]).ToArray();
            byte[] app13 = Encoding.ASCII.GetBytes("Photoshop 3.0\0").Concat(resource).ToArray();
            // A JPEG segment length counts its own two bytes as well as the data.
            int length = app13.Length + 2;
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, 0xFF, 0xED, (byte)(length >> 8), (byte)length }
                .Concat(app13).Concat(new byte[] { 0xFF, 0xD9 }).ToArray());
            return path;
        }

        [Fact]
        public void Jpeg_gives_keywords_and_caption_without_ignored_tags()
        {
            using (var client = new WorkerClient("IptcWorker"))
            {
                string reply = client.Ask(MakeJpeg());
                Assert.StartsWith("OK:", reply);
                JObject result = JObject.Parse(reply.Substring(3));
                Assert.Equal(new[] { "harbour", "boats" }, result["Keywords"].ToObject<string[]>());
                Assert.Contains("Caption/Abstract: Evening at the pier", (string)result["IptcText"]);
                Assert.DoesNotContain("Application Record Version", (string)result["IptcText"]);
            }
        }

        [Fact]
        public void File_that_is_not_an_image_gives_err()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "plain text");
            using (var client = new WorkerClient("IptcWorker"))
                Assert.StartsWith("ERR:", client.Ask(path));
        }
    }
}
