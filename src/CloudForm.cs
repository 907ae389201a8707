/*
 * Shows one of two layouts in the same window, chosen from the cloud service's login state: an
 * email and password form, or a details list of the upload records in the local LiteDB collection
 * "uploads". showState wipes every control and builds the layout again, so a successful login, or
 * an outside call such as the tray's updateForms, swaps the layout in place. Service callbacks are
 * wrapped in Invoke, so control updates run on the form's thread. reload and the button handlers
 * rely on uploadList, which stays null while the login layout is up.
 */
using Evvalin.Models;
using Evvalin.Services;
using LiteDB;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Evvalin
{
    /// <summary>
    /// The Evvalin Cloud window: the login while signed out, the account's uploads while signed in.
    /// </summary>
    class CloudForm : Form
    {
        /// <summary>
        /// Set only while the uploads layout is shown; reload returns early while it is null.
        /// </summary>
        ListView uploadList;

        public CloudForm()
        {
            Text = "Evvalin Cloud";
            ClientSize = new Size(560, 340);
            // The first layout follows the stored login state at the moment the window is built.
            showState(CloudService.Instance.isLoggedIn());
        }

        public void showState(bool loggedIn)
        {
            Controls.Clear();
            // Clearing drops the old layout's controls, and nulling the list keeps a later reload
            // from filling a list that is no longer on the form; showUploads sets it again.
            uploadList = null;

            if (loggedIn)
            {
                showUploads();
            }
            else
            {
                showLogin();
            }
        }

        void showLogin()
        {
            TextBox email = new TextBox() { Location = new Point(100, 20), Width = 250 };
            TextBox password = new TextBox() { Location = new Point(100, 50), Width = 250, UseSystemPasswordChar = true };
            Button login = new Button() { Text = "Log in", Location = new Point(100, 80) };
            Label status = new Label() { Location = new Point(20, 115), Size = new Size(520, 40) };

            login.Click += (sender, e) =>
            {
                // Stays disabled until the callback arrives, so a second click cannot start
                // another login meanwhile.
                login.Enabled = false;
                status.Text = "";

                // On success the whole form is rebuilt as the uploads layout; on failure the
                // service's message goes into the status label and the button is usable again.
                CloudService.Instance.appLogin(email.Text, password.Text, (success, message) => Invoke((Action)(() =>
                {
                    login.Enabled = true;

                    if (success)
                    {
                        showState(true);
                    }
                    else
                    {
                        status.Text = message;
                    }
                })));
            };

            Controls.Add(new Label() { Text = "Email", Location = new Point(20, 23), AutoSize = true });
            Controls.Add(new Label() { Text = "Password", Location = new Point(20, 53), AutoSize = true });
            Controls.AddRange(new Control[] { email, password, login, status });
            // Pressing Enter in either box clicks Log in.
            AcceptButton = login;
        }

        void showUploads()
        {
            Label signedIn = new Label() { Text = "Signed in as " + CloudService.Instance.getEmail(), Location = new Point(12, 12), AutoSize = true };
            uploadList = new ListView() { View = View.Details, FullRowSelect = true, MultiSelect = false, Location = new Point(12, 40), Size = new Size(536, 250) };
            uploadList.Columns.Add("Name", 150);
            uploadList.Columns.Add("Date", 130);
            uploadList.Columns.Add("Link", 250);

            Button copy = new Button() { Text = "Copy link", Location = new Point(12, 300), Width = 90 };
            // Does nothing when no row is selected, because selectedUpload returns null then.
            copy.Click += (sender, e) => selectedUpload()?.copyToClipboard();

            Button delete = new Button() { Text = "Delete", Location = new Point(110, 300), Width = 90 };
            delete.Click += (sender, e) => deleteSelected();

            Controls.AddRange(new Control[] { signedIn, uploadList, copy, delete });
            // Fills the new list at once, after it has been assigned to uploadList, which reload
            // needs.
            reload();
        }

        public void reload()
        {
            if (uploadList == null)
            {
                return;
            }

            uploadList.Items.Clear();

            using (LiteDatabase db = CloudService.Database())
            {
                // The database is opened for each reload and disposed at the end of the block, and
                // the records are listed newest first by date.
                foreach (Upload upload in db.GetCollection<Upload>("uploads").FindAll().OrderByDescending(u => u.date))
                {
                    // The date is shown in local time with the short "g" pattern, so a record
                    // stored at 14:05 UTC shows as 16:05 on a machine at UTC+2.
                    ListViewItem item = new ListViewItem(new string[] { upload.originalFilename, upload.date.LocalDateTime.ToString("g"), upload.url });
                    // The row keeps the record itself, which selectedUpload casts back.
                    item.Tag = upload;
                    uploadList.Items.Add(item);
                }
            }
        }

        Upload selectedUpload()
        {
            // MultiSelect is off, so at most one row can be selected; with none selected the
            // result is null.
            return uploadList.SelectedItems.Count > 0 ? (Upload)uploadList.SelectedItems[0].Tag : null;
        }

        void deleteSelected()
        {
            Upload upload = selectedUpload();

            if (upload == null)
            {
                return;
            }

            // On success the tray shows the service's message and the list is read again from the
            // database; on failure a dialog names the file.
            CloudService.Instance.delete(upload, (success, message) => Invoke((Action)(() =>
            {
                if (success)
                {
                    EvvalinApplicationContext.CurrentContext.showTooltip(message, "Upload deleted");
                    reload();
                }
                else
                {
                    MessageBox.Show(this, upload.originalFilename + " could not be deleted.", "Evvalin Cloud");
                }
            })));
        }
    }
}
