/*
 * Exercises the cloud service end to end. A static initializer copies the server settings into
 * Settings.Default, starts the tray context on its own STA thread and waits until it exists. wait
 * turns a callback-style call into a blocking result and fails the test if no answer comes within
 * 30 seconds. All tests share one service and one settings object, and some leave the account
 * signed out, so each test logs in itself first.
 */
using Evvalin.Models;
using Evvalin.Properties;
using Evvalin.Services;
using LiteDB;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Evvalin.Tests
{
    /// <summary>
    /// Each job of CloudService against the stand-ins, with the tray running on a thread of its
    /// own as the program runs it.
    /// </summary>
    public class CloudServiceTests
    {
        /// <summary>
        /// Static, so the tray is started only once for the whole class.
        /// </summary>
        static readonly CloudService cloud = startTray();

        static CloudService startTray()
        {
            // Mono's settings provider reads the config of the entry program, which in the runner
            // is not this assembly's, so the server settings are handed on from it here.
            ClientSettingsSection servers = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Evvalin.Properties.Settings");
            foreach (SettingElement setting in servers.Settings)
            {
                // Writes through the indexer, because the application-scoped properties have no
                // setters.
                Settings.Default[setting.Name] = setting.Value.ValueXml.InnerText;
            }

            ManualResetEvent ready = new ManualResetEvent(false);
            // The context must be built on the thread that runs its loop, because its menu handle
            // ties marshalled calls to that thread.
            Thread ui = new Thread(() =>
            {
                EvvalinApplicationContext context = new EvvalinApplicationContext();
                ready.Set();
                Application.Run(context);
            });
            // STA, as Main gets from its attribute, because WinForms and the clipboard need it.
            ui.SetApartmentState(ApartmentState.STA);
            // Background, so the test run can end without stopping the message loop.
            ui.IsBackground = true;
            ui.Start();
            // Blocks until the context exists, so CurrentContext is set before any test uses the
            // service.
            ready.WaitOne();

            return CloudService.Instance;
        }

        static (bool success, string message) wait(Action<CloudService.SimpleBoolCallback> job)
        {
            TaskCompletionSource<(bool, string)> result = new TaskCompletionSource<(bool, string)>();
            // TrySetResult ignores any later call of the same callback.
            job((success, message) => result.TrySetResult((success, message)));
            // Task.Wait returns false after 30 000 ms, which fails the test instead of letting it
            // hang.
            Assert.True(result.Task.Wait(30000), "no callback");

            return result.Task.Result;
        }

        static void login()
        {
            Assert.True(wait(callback => cloud.appLogin("demo@evvalin.test", "demo-password", callback)).success);
        }

        static Upload upload(string path, bool deleteAfter)
        {
            Assert.True(wait(callback => cloud.upload(path, Path.GetFileName(path), callback, progress => { }, deleteAfter)).success);

            using (LiteDatabase db = CloudService.Database())
            {
                // The record is looked up by the local path it was uploaded from.
                return db.GetCollection<Upload>("uploads").FindOne(u => u.localPath == path);
            }
        }

        static string newFile(string folder)
        {
            // A GUID name keeps files from colliding across tests and runs. The content names the
            // path, so a download can be compared exactly.
            string path = Path.Combine(folder, Guid.NewGuid() + ".txt");
            File.WriteAllText(path, "bytes of " + path);

            return path;
        }

        [Fact]
        public void loginNeedsTheRightPassword()
        {
            cloud.logout();

            var wrong = wait(callback => cloud.appLogin("demo@evvalin.test", "wrong", callback));
            Assert.False(wrong.success);
            Assert.StartsWith("Failed to log in", wrong.message);
            Assert.False(cloud.isLoggedIn());

            login();
            Assert.True(cloud.isLoggedIn());
            Assert.Equal("demo@evvalin.test", cloud.getEmail());
        }

        [Fact]
        public void uploadFetchesKeysServesTheLinkAndRemovesTheTemporaryFile()
        {
            login();
            // A validity one second in the past makes the stored keys count as expired before the
            // upload.
            Settings.Default.awsValidity = DateTime.Now.AddSeconds(-1);
            string path = newFile(CloudService.tmpFolder());

            Upload record = upload(path, true);

            Assert.True(Settings.Default.awsValidity > DateTime.Now.AddMinutes(10));
            // The link must serve exactly the written text, and the temporary copy must be gone.
            Assert.Equal("bytes of " + path, new WebClient().DownloadString(record.url));
            Assert.False(File.Exists(path));

            // Expired keys and a token the service no longer knows: the upload fails and says so.
            Settings.Default.awsValidity = DateTime.Now.AddSeconds(-1);
            Settings.Default.cloudToken = "unknown";
            path = newFile(CloudService.tmpFolder());
            var failed = wait(callback => cloud.upload(path, Path.GetFileName(path), callback, progress => { }, true));
            Assert.False(failed.success);
            Assert.Contains("could not be uploaded", failed.message);
            // A failed upload keeps the temporary file even though deleteAfter is set.
            Assert.True(File.Exists(path));
            File.Delete(path);
        }

        [Fact]
        public void deleteRemovesTheRecordAndTheObject()
        {
            login();
            // The file sits outside the temp folder and is uploaded with deleteAfter off.
            Upload record = upload(newFile(Path.GetTempPath()), false);

            var deleted = wait(callback => cloud.delete(record, callback));
            Assert.True(deleted.success);
            Assert.Equal(record.originalFilename + " has been successfully deleted!", deleted.message);
            using (LiteDatabase db = CloudService.Database())
            {
                Assert.Null(db.GetCollection<Upload>("uploads").FindById(record.uuid));
            }
            // Once deleted, the link answers with an error status, which WebClient raises as a
            // WebException.
            Assert.Throws<WebException>(() => new WebClient().DownloadString(record.url));

            // A second delete of the same record must fail.
            Assert.False(wait(callback => cloud.delete(record, callback)).success);
        }

        [Fact]
        public void syncCountsTheAccountsUploads()
        {
            login();
            // The sync call needs only an id and a name.
            Upload record = new Upload() { uuid = Guid.NewGuid().ToString(), originalFilename = "sync.txt" };
            TaskCompletionSource<int> created = new TaskCompletionSource<int>();
            TaskCompletionSource<int> deleted = new TaskCompletionSource<int>();

            SyncService.Instance.sendUpdate(record, "create", (success, message, count) => created.SetResult(success ? count : -1));
            Assert.True(created.Task.Wait(30000));
            SyncService.Instance.sendUpdate(record, "delete", (success, message, count) => deleted.SetResult(success ? count : -1));
            Assert.True(deleted.Task.Wait(30000));

            Assert.True(created.Task.Result > 0);
            // Deleting the record that was just created lowers the count by one, for example 5
            // after the create and 4 after the delete. A failed call records -1.
            Assert.Equal(created.Task.Result - 1, deleted.Task.Result);
        }

        [Fact]
        public void logoutSignsOut()
        {
            login();

            cloud.logout();

            Assert.False(cloud.isLoggedIn());
            // Assert.Throws matches the exact type, so Database must throw a plain Exception once
            // the account is signed out.
            Assert.Throws<Exception>(() => CloudService.Database());
        }
    }
}
