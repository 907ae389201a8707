/*
 * Posts one upload record, with an action name, to the cloud server's sync endpoint, using the
 * saved cloud token as the Authorization header. It then reports whether the call worked, along
 * with the count from the reply. The single instance is created on the first read of Instance,
 * with the cloud address as its base URL, and it takes its login state from the cloud service.
 */
using Evvalin.Models;
using Evvalin.Properties;
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;
using System.Net;

namespace Evvalin.Services
{
    /// <summary>
    /// Singleton that tells the sync service of the Evvalin Cloud account about new and deleted
    /// uploads.
    /// </summary>
    class SyncService
    {
        static public SyncService instance;

        RestClient client;

        /// <summary>
        /// The instance is created on the first read and reused after that.
        /// </summary>
        static public SyncService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SyncService();
                }

                return instance;
            }
        }

        private SyncService()
        {
            client = new RestClient(Settings.Default.cloudUrl);
        }

        public bool isLoggedIn()
        {
            // Sync goes with the cloud account, so it has no login of its own.
            return CloudService.Instance.isLoggedIn();
        }

        public delegate void SyncCallback(bool success, string message, int count);

        /// <summary>
        /// The action and the record, serialized as a JSON string, are sent as POST parameters. The
        /// callback runs when the asynchronous request completes.
        /// </summary>
        public void sendUpdate(Upload upload, string action, SyncCallback callback)
        {
            var request = new RestRequest("api/v1/sync");
            request.Method = Method.POST;
            request.AddHeader("Authorization", Settings.Default.cloudToken);
            request.AddParameter("action", action);
            request.AddParameter("upload", JsonConvert.SerializeObject(upload));

            client.ExecuteAsync<Dictionary<string, int>>(request, (response) =>
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // count is read from a reply such as {"count": 3}; any status other than 200
                    // reports failure with a count of 0.
                    callback(true, null, response.Data["count"]);
                }
                else
                {
                    callback(false, "Sync failed: " + response.StatusCode, 0);
                }
            });
        }
    }
}
