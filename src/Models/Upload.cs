/*
 * Holds one upload record as it is stored in LiteDB, keyed by uuid, together with the link that
 * copyToClipboard puts on the clipboard.
 */
using LiteDB;
using System;
using System.Windows.Forms;

namespace Evvalin.Models
{
    /// <summary>
    /// One uploaded file, as kept in the account's history.
    /// </summary>
    public class Upload
    {
        /// <summary>
        /// uuid is the document id, so lookups such as FindById use it.
        /// </summary>
        [BsonId]
        public string uuid { get; set; }
        public DateTimeOffset date { get; set; }
        public string identifier { get; set; }
        public string originalFilename { get; set; }
        public string key { get; set; }
        public string url { get; set; }
        public string directUrl { get; set; }
        public string localPath { get; set; }
        public string dscEmail { get; set; }

        public void copyToClipboard()
        {
            // Copies the share link, not directUrl.
            Clipboard.SetText(url);
        }
    }
}
