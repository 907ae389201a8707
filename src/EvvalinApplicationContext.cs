/*
 * Runs the tray icon as the program's message loop and rebuilds its menu from the cloud service's
 * login state. Signed in, the menu adds the account line, file upload, the shortener toggle and
 * log out; in both states it offers the cloud window and Quit. updateTray, showTooltip and
 * updateForms send their work through onUiThread, which marshals it onto the thread that created
 * the menu, so they can be called from any thread. An upload started from the menu shows its
 * progress in the icon's text and its result as a balloon.
 */
using Evvalin.Services;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Evvalin
{
    /// <summary>
    /// The tray icon with its menu, the upload it starts and the Evvalin Cloud window it opens.
    /// </summary>
    class EvvalinApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Set in the constructor, so it points to the last context built.
        /// </summary>
        static public EvvalinApplicationContext CurrentContext;

        NotifyIcon trayIcon;
        ContextMenuStrip menu;
        /// <summary>
        /// Created on first use and created again after the window has been closed and disposed.
        /// </summary>
        CloudForm cloudForm;

        public EvvalinApplicationContext()
        {
            CurrentContext = this;

            menu = new ContextMenuStrip();
            // The handle ties the menu to this thread, so callbacks from other threads can be
            // marshalled through it.
            IntPtr handle = menu.Handle;

            trayIcon = new NotifyIcon();
            trayIcon.Icon = SystemIcons.Application;
            trayIcon.Text = "Evvalin";
            trayIcon.ContextMenuStrip = menu;
            trayIcon.Visible = true;

            updateTray();
        }

        void onUiThread(Action action)
        {
            // Off the owning thread, the action is queued without waiting for it; on that thread
            // it runs at once.
            if (menu.InvokeRequired)
            {
                menu.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        public void updateTray()
        {
            onUiThread(() =>
            {
                CloudService cloud = CloudService.Instance;
                bool loggedIn = cloud.isLoggedIn();

                // The menu is rebuilt from scratch on each call, so its items always match the
                // current login state.
                menu.Items.Clear();

                if (loggedIn)
                {
                    menu.Items.Add("Signed in as " + cloud.getEmail()).Enabled = false;
                    menu.Items.Add("Upload file...", null, (sender, e) => uploadFile());
                }

                menu.Items.Add("Evvalin Cloud...", null, (sender, e) => showCloudForm());

                if (loggedIn)
                {
                    ToolStripMenuItem shorten = new ToolStripMenuItem("Shorten URLs");
                    // The check mark starts from the saved setting, and each click writes the new
                    // state back.
                    shorten.Checked = CloudService.useUrlShortener();
                    shorten.CheckOnClick = true;
                    shorten.CheckedChanged += (sender, e) => CloudService.setUseUrlShortener(shorten.Checked);
                    menu.Items.Add(shorten);
                    menu.Items.Add("Log out", null, (sender, e) => cloud.logout());
                }

                menu.Items.Add("Quit", null, (sender, e) =>
                {
                    // Hiding the icon before ending the loop keeps a dead icon from lingering in
                    // the tray.
                    trayIcon.Visible = false;
                    ExitThread();
                });
            });
        }

        public void showTooltip(string text, string title)
        {
            onUiThread(() => trayIcon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info));
        }

        public void updateForms(bool loggedIn)
        {
            onUiThread(() =>
            {
                // A window that has been closed is disposed, so it is skipped rather than rebuilt.
                if (cloudForm != null && !cloudForm.IsDisposed)
                {
                    cloudForm.showState(loggedIn);
                }
            });
        }

        void showCloudForm()
        {
            if (cloudForm == null || cloudForm.IsDisposed)
            {
                cloudForm = new CloudForm();
            }

            cloudForm.Show();
            // Show alone leaves a window that is already open behind other windows; Activate
            // brings it to the front.
            cloudForm.Activate();
        }

        void uploadFile()
        {
            string path;

            // The dialog is disposed before the upload starts, and only the chosen path is kept.
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                path = dialog.FileName;
            }

            string filename = Path.GetFileName(path);
            // Files in the temp folder are Evvalin's own copies, removed once they are uploaded.
            bool deleteAfter = Path.GetFullPath(path).StartsWith(CloudService.tmpFolder());

            // Both callbacks are sent to the UI thread. The first restores the icon text, reports
            // the result and reloads an open cloud window. The second shows the progress rounded
            // to a whole percent, so 42.6 shows as "Evvalin: uploading 43%".
            CloudService.Instance.upload(path, filename, (success, message) => onUiThread(() =>
            {
                trayIcon.Text = "Evvalin";

                if (success)
                {
                    showTooltip("The link to " + filename + " is on the clipboard.", "Upload complete");

                    if (cloudForm != null && !cloudForm.IsDisposed)
                    {
                        cloudForm.reload();
                    }
                }
                else
                {
                    showTooltip(message, "Upload failed");
                }
            }), (progress) => onUiThread(() => trayIcon.Text = "Evvalin: uploading " + progress.ToString("0") + "%"), deleteAfter);
        }
    }
}
