namespace Evvalin.Models
{
    /// <summary>
    /// The short-lived storage keys that the upload service hands out.
    /// </summary>
    public class CloudUploadKeysResponse
    {
        public string aws_access_key_id { get; set; }
        public string aws_secret_access_key { get; set; }
        public string aws_session_token { get; set; }
    }
}
