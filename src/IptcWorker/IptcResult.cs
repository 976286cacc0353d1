using System.Collections.Generic;

namespace IptcWorker
{
    /// <summary>
    /// The OK reply of one request: one "Name: value" line per IPTC tag, and the keywords.
    /// </summary>
    internal class IptcResult
    {
        public string IptcText { get; set; }
        public List<string> Keywords { get; set; }
    }
}
