/*
 * Logs a user in to a REST cloud backend, uploads files to S3 and deletes them, keeping its state
 * in the application settings. Login stores a token and email, isLoggedIn reads them, and Database
 * opens a LiteDB file in a folder named after that email that records each upload. An upload first
 * makes sure temporary AWS keys exist and have not expired, fetching them and retrying if needed.
 * It then asks the backend for a status giving bucket, key prefix, domain, headers and tags, and
 * sends the file with TransferUtility. Results reach callers through callbacks run when the
 * asynchronous HTTP requests complete, and successful creates and deletes are also reported to
 * SyncService when it is logged in.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Evvalin.Models;
using Evvalin.Properties;
using LiteDB;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;

namespace Evvalin.Services
{
    class CloudService
    {
        /// <summary>
        /// Backing field for Instance. Database reads it directly, so Instance must have been
        /// accessed before Database is called.
        /// </summary>
        static public CloudService instance;

        RestClient client;

        /// <summary>
        /// Creates the service on first access, which also creates the folders and the RestClient;
        /// later accesses return the same object.
        /// </summary>
        static public CloudService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new CloudService();
                }

                return instance;
            }
        }

        /// <summary>
        /// Makes sure the documents and temp folders exist before anything writes to them. The
        /// RestClient base URL is read once here, so a later change to cloudUrl only affects a new
        /// instance.
        /// </summary>
        private CloudService()
        {
            if (!Directory.Exists(evvalinFolder()))
            {
                Directory.CreateDirectory(evvalinFolder());
            }

            if (!Directory.Exists(tmpFolder()))
            {
                Directory.CreateDirectory(tmpFolder());
            }

            client = new RestClient(Settings.Default.cloudUrl);
        }

        public string getEmail()
        {
            return Settings.Default.email;
        }

        public static string evvalinFolder()
        {
            // The result ends in the directory separator so callers can append a name by plain
            // concatenation, as Database does with the email.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Evvalin") + Path.DirectorySeparatorChar;
        }

        public static string tmpFolder()
        {
            return Path.Combine(Path.GetTempPath(), "Evvalin") + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Throws unless a token and email are stored, because the database file lives in a folder
        /// named after the email. Each call opens a new LiteDatabase, so callers dispose it with
        /// using, as delete and upload do.
        /// </summary>
        static public LiteDatabase Database()
        {
            if (!instance.isLoggedIn())
            {
                throw new Exception("Accessing realm while not logged in, that is not allowed.");
            }

            string email = Settings.Default.email;
            string sectionDir = evvalinFolder() + email;

            if (!Directory.Exists(sectionDir))
            {
                Directory.CreateDirectory(sectionDir);
            }

            string databaseFile = sectionDir + @"\uploads.db";

            return new LiteDatabase(databaseFile);
        }

        /// <summary>
        /// Save is called at once so the choice is kept after a restart.
        /// </summary>
        static public void setUseUrlShortener(bool use)
        {
            Settings.Default.urlShortener = use;
            Settings.Default.Save();
        }

        static public bool useUrlShortener()
        {
            return Settings.Default.urlShortener;
        }

        /// <summary>
        /// success reports the outcome; message is either null or text meant for the user.
        /// </summary>
        public delegate void SimpleBoolCallback(bool success, string message);

        /// <summary>
        /// Sends the credentials as request parameters; the callback runs from the completion
        /// handler of the asynchronous request.
        /// </summary>
        public void appLogin(string email, string password, SimpleBoolCallback callback)
        {
            var request = new RestRequest("api/v1/login");
            request.Method = Method.POST;
            request.AddParameter("email", email);
            request.AddParameter("password", password);

            client.ExecuteAsync<Models.CloudLoginResponse>(request, (response) =>
            {
                // Only 201 Created counts as success; any other status, including 200, reports
                // failure with a user-facing message.
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    // Settings are saved before updateTray so the tray reflects the logged-in
                    // state.
                    persistCloudLoginResponse(response.Data, email);

                    EvvalinApplicationContext.CurrentContext.updateTray();

                    callback(true, null);
                }
                else
                {
                    Console.WriteLine(response.StatusCode);
                    callback(false, "Failed to log in to Evvalin Cloud. Please make sure your email address and password is correct.");
                }
            });
        }

        /// <summary>
        /// Removes the object from the cloud by its stored key. Only on 204 No Content does it
        /// notify Sync and remove the local record by uuid; on any other status the local record
        /// stays and the callback gets no message.
        /// </summary>
        public void delete(Models.Upload upload, SimpleBoolCallback callback)
        {
            var request = new RestRequest("api/v1/file");
            request.Method = Method.DELETE;
            request.AddQueryParameter("file", upload.key);
            request.AddHeader("Authorization", Settings.Default.cloudToken);

            client.ExecuteAsync(request, (response) =>
            {
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    string filename = upload.originalFilename;

                    if (SyncService.Instance.isLoggedIn())
                    {
                        // The sync result is ignored, so the local delete goes ahead whether or
                        // not Sync accepts it.
                        SyncService.Instance.sendUpdate(upload, "delete", (scs, message, count) =>
                        {
                            // No one cares.
                        });
                    }

                    using (var db = Database())
                    {
                        var col = db.GetCollection<Upload>("uploads");
                        col.Delete(upload.uuid);
                    }

                    callback(true, filename + " has been successfully deleted!");
                }
                else
                {
                    callback(false, null);
                }
            });
        }

        /// <summary>
        /// progress is a percentage from 0 to 100.
        /// </summary>
        public delegate void ProgressCallback(double progress);

        /// <summary>
        /// Works in two phases. Without valid AWS keys it fetches them and calls itself again with
        /// the same arguments. With valid keys it requests a status for the filename and does the
        /// transfer inside that callback. deleteAfter removes the local file at path once the
        /// transfer has finished.
        /// </summary>
        public void upload(string path, string filename, SimpleBoolCallback uploadCallback, ProgressCallback progressCallback, bool deleteAfter)
        {
            if (hasValidCredentials())
            {
                checkStatus(filename, delegate (bool success, CloudStatusResponse response)
                {
                    if (success)
                    {
                        bool customDomain = response.customDomain;
                        bool ssl = response.ssl;
                        string domain = response.domain;

                        // We then upload to namespace
                        string key = response.path;

                        string region = response.location;

                        string bucket = response.bucket;

                        // Built only for the log line below; the transfer itself goes through the
                        // S3 client.
                        string url = "https://s3-" + region + ".amazonaws.com/" + bucket + "/" + key;

                        // The content type is guessed from the filename's extension, not from the
                        // contents of the file at path.
                        string contentType = MimeMapping.GetMimeMapping(filename);

                        Console.WriteLine("Uploading to " + url);

                        AmazonS3Client s3 = s3Client();
                        TransferUtility fileTransferUtility = new TransferUtility(s3);

                        // The object key is the status path with the filename appended directly,
                        // e.g. "u/abc/" and "shot.png" give "u/abc/shot.png", so the prefix has to
                        // carry its own trailing slash.
                        TransferUtilityUploadRequest uploadRequest = new TransferUtilityUploadRequest()
                        {
                            BucketName = bucket,
                            Key = key + filename,
                            FilePath = path,
                            ContentType = contentType
                        };

                        // Add caching headers
                        uploadRequest.Headers.CacheControl = "max-age=3153600";

                        // Add the headers provided by the status response
                        foreach (var entry in response.headers)
                        {
                            // Server-supplied headers go into the object's metadata.
                            uploadRequest.Metadata.Add(entry.Key, entry.Value);
                        }

                        uploadRequest.TagSet = new List<Tag>();
                        foreach (var entry in response.tagDict)
                        {
                            uploadRequest.TagSet.Add(new Tag() { Key = entry.Key, Value = entry.Value });
                        }

                        uploadRequest.UploadProgressEvent +=
                            new EventHandler<UploadProgressArgs>
                                (delegate (object sender, UploadProgressArgs e)
                                {
                                    // The cast to double comes first so the division is not
                                    // integer division: 512 of 2048 bytes gives 0.25 * 100 = 25.
                                    double percentDone = (double)e.TransferredBytes / e.TotalBytes * 100;
                                    progressCallback(percentDone);
                                });

                        try
                        {
                            // URL for clipboard
                            string protocol = ssl ? "https" : "http";
                            string directPath = customDomain ? filename : (key + filename);

                            string endpoint = protocol + "://" + domain + "/";
                            string directUrl = endpoint + directPath;

                            // Whether to copy URL to clipboard before or after upload is want
                            bool copyBefore = Settings.Default.copyUrlBeforeUpload;

                            // The record is built before the transfer so its URL can be copied
                            // early when copyBefore is set; url and directUrl get the same value.
                            Upload upload = new Upload();
                            upload.uuid = Guid.NewGuid().ToString();
                            upload.date = DateTimeOffset.Now;
                            upload.identifier = randomString(16);
                            upload.originalFilename = filename;
                            upload.key = key + filename;
                            upload.url = directUrl;
                            upload.directUrl = directUrl;
                            upload.localPath = path;
                            upload.dscEmail = getEmail();

                            if (copyBefore)
                            {
                                upload.copyToClipboard();

                                EvvalinApplicationContext.CurrentContext.showTooltip(filename + " is being uploaded. Press Ctrl + V to paste the URL already!", "Upload Started");
                            }

                            // Upload blocks until the whole file has been sent. An S3 failure
                            // throws here, which skips the database insert, the sync update and
                            // the file delete below.
                            fileTransferUtility.Upload(uploadRequest);

                            // The insert and the late clipboard copy run on a separate STA thread,
                            // which clipboard access requires. Join waits for it, so the record
                            // exists before Sync is told and the callback runs.
                            Thread t = new Thread(() =>
                            {
                                using (var db = Database())
                                {
                                    var col = db.GetCollection<Upload>("uploads");
                                    col.Insert(upload);

                                    if (!copyBefore)
                                    {
                                        upload.copyToClipboard();
                                    }
                                }
                            });
                            t.SetApartmentState(ApartmentState.STA);
                            t.Start();
                            t.Join();

                            if (SyncService.Instance.isLoggedIn())
                            {
                                SyncService.Instance.sendUpdate(upload, "create", (scs, message, count) =>
                                {
                                    if (scs)
                                    {
                                        Console.WriteLine("Sent update for " + upload.identifier + " to Sync");
                                    }
                                });
                            }

                            // The local file is removed only after the transfer; a failed delete
                            // is logged and does not change the reported result.
                            if (deleteAfter)
                            {
                                try
                                {
                                    File.Delete(path);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Unable to delete temporary file: " + e);
                                }
                            }

                            uploadCallback(true, null);
                        }
                        catch (AmazonS3Exception e)
                        {
                            // An S3 failure is written to the console.
                            Console.WriteLine("Exception while uploading: " + e.Message);
                        }
                    }
                    else
                    {
                        uploadCallback(false, "The file " + filename + " could not be uploaded due to an error. Please try again later.");
                    }
                });
            }
            else
            {
                // The retry calls upload again, which runs hasValidCredentials against the keys
                // just saved.
                fetchUploadKeys(delegate (bool success, string message)
                {
                    if (success)
                    {
                        upload(path, filename, uploadCallback, progressCallback, deleteAfter);
                    }
                    else
                    {
                        uploadCallback(false, "The file " + filename + " could not be uploaded due to an error. Please try again later.");
                    }
                });
            }
        }

        /// <summary>
        /// Clearing the token and email makes isLoggedIn return false and makes Database throw; the
        /// AWS keys stay in settings.
        /// </summary>
        public void logout()
        {
            Settings.Default.cloudToken = null;
            Settings.Default.email = null;
            Settings.Default.Save();

            EvvalinApplicationContext.CurrentContext.updateTray();
            EvvalinApplicationContext.CurrentContext.updateForms(false);
        }

        public bool isLoggedIn()
        {
            string token = Settings.Default.cloudToken;
            string email = Settings.Default.email;

            // Both values must be non-null and non-empty; the null checks come first, so Length is
            // never read on null.
            if (token != null && email != null && token.Length > 0 && email.Length > 0)
            {
                return true;
            }

            return false;
        }

        private AmazonS3Client s3Client()
        {
            string accessKey = Settings.Default.awsAccessKey;
            string accessSecret = Settings.Default.awsAccessSecret;
            string accessSessionToken = Settings.Default.awsSessionToken;
            // This region is used only when no custom service URL is set.
            RegionEndpoint region = RegionEndpoint.EUCentral1;

            // A non-empty s3ServiceUrl switches to that endpoint with path-style addressing, which
            // puts the bucket in the path instead of the host name.
            if (Settings.Default.s3ServiceUrl.Length > 0)
            {
                return new AmazonS3Client(accessKey, accessSecret, accessSessionToken, new AmazonS3Config() { ServiceURL = Settings.Default.s3ServiceUrl, ForcePathStyle = true });
            }

            return new AmazonS3Client(accessKey, accessSecret, accessSessionToken, region);
        }

        private bool hasValidCredentials()
        {
            bool hasCredentials = Settings.Default.awsAccessKey != null && Settings.Default.awsAccessKey.Length > 0;

            hasCredentials = hasCredentials && Settings.Default.awsAccessSecret != null && Settings.Default.awsAccessSecret.Length > 0;
            hasCredentials = hasCredentials && Settings.Default.awsSessionToken != null && Settings.Default.awsSessionToken.Length > 0;
            // The keys count as valid only while awsValidity lies strictly in the future; keys
            // saved with a validity of 3600 seconds pass for one hour.
            hasCredentials = hasCredentials && Settings.Default.awsValidity.CompareTo(DateTime.Now) > 0;

            if (hasCredentials)
            {
                return true;
            }

            return false;
        }

        public delegate void StatusCallback(bool success, CloudStatusResponse response);

        /// <summary>
        /// Asks the backend where and how to store filename. On 201 Created it passes the parsed
        /// CloudStatusResponse; on any other status it passes success false and null.
        /// </summary>
        private void checkStatus(string filename, StatusCallback callback)
        {
            var request = new RestRequest("api/v1/status");
            request.Method = Method.POST;
            request.AddHeader("Authorization", Settings.Default.cloudToken);
            request.AddParameter("filename", filename);
            // Every status request from here marks the file as not a screenshot.
            request.AddParameter("isScreenshot", false);

            client.ExecuteAsync<Models.CloudStatusResponse>(request, (response) =>
            {
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    callback(true, response.Data);
                }
                else
                {
                    callback(false, null);
                }
            });
        }

        /// <summary>
        /// Gets temporary AWS keys and stores them with their expiry; the callback carries no
        /// message on either outcome.
        /// </summary>
        private void fetchUploadKeys(SimpleBoolCallback callback)
        {
            var request = new RestRequest("api/v1/upload_keys");
            request.Method = Method.POST;
            request.AddHeader("Authorization", Settings.Default.cloudToken);

            client.ExecuteAsync<Models.CloudUploadKeysResponse>(request, (response) =>
            {
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    // The expiry starts at now and is moved forward by the header's seconds, e.g.
                    // "900" gives now plus 15 minutes.
                    DateTime validity = DateTime.Now;
                    String expiryHeader = response.Headers.ToList().Find(x => x.Name == "X-URL-Validity")?.Value?.ToString();

                    if (expiryHeader != null && expiryHeader.Length > 0)
                    {
                        int validitySeconds = Int32.Parse(expiryHeader);
                        validity = DateTime.Now.AddSeconds(validitySeconds);
                    }

                    persistCloudUploadKeys(response.Data, validity);

                    callback(true, null);
                }
                else
                {
                    callback(false, null);
                }
            });
        }

        /// <summary>
        /// The three keys and their expiry are saved together, so the next hasValidCredentials
        /// check sees a matching set.
        /// </summary>
        private void persistCloudUploadKeys(CloudUploadKeysResponse response, DateTime validity)
        {
            Settings.Default.awsAccessKey = response.aws_access_key_id;
            Settings.Default.awsAccessSecret = response.aws_secret_access_key;
            Settings.Default.awsSessionToken = response.aws_session_token;
            Settings.Default.awsValidity = validity;

            Settings.Default.Save();
        }

        private void persistCloudLoginResponse(CloudLoginResponse response, string email)
        {
            // This token becomes the Authorization header for delete, checkStatus and
            // fetchUploadKeys.
            Settings.Default.cloudToken = response.token;
            Settings.Default.email = email;
            Settings.Default.cloudBucket = response.bucket;
            Settings.Default.cloudS3Location = response.location;
            Settings.Default.cloudS3Path = response.path;

            Settings.Default.Save();
        }

        /// <summary>
        /// Picks stringLength characters at random from the alphabet below, drawing each one
        /// independently.
        /// </summary>
        private String randomString(int stringLength)
        {
            Random rand = new Random();

            const string chars = "ABCDEFGHJKLMNOPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz0123456789";
            var stringChars = new char[stringLength];

            for (int i = 0; i < stringLength; i++)
            {
                stringChars[i] = chars[rand.Next(chars.Length)];
            }

            String result = new String(stringChars);

            return result.ToUpper();
        }
    }
}
