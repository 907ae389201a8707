namespace Evvalin.Models
{
    /// <summary>
    /// The upload service's answer to a login.
    /// </summary>
    public class CloudLoginResponse
    {
        public string token { get; set; }
        public string bucket { get; set; }
        public string location { get; set; }
        public string path { get; set; }
    }
}
