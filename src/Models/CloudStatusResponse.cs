using System.Collections.Generic;

namespace Evvalin.Models
{
    /// <summary>
    /// Where the upload service wants the next file stored, and how its link is built.
    /// </summary>
    public class CloudStatusResponse
    {
        public bool customDomain { get; set; }
        public bool ssl { get; set; }
        public string domain { get; set; }
        public string path { get; set; }
        public string location { get; set; }
        public string bucket { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public Dictionary<string, string> tagDict { get; set; }
    }
}
