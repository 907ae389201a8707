/*
 * Wraps ApplicationSettingsBase with typed properties over its string-keyed store. The two server
 * addresses are application-scoped and have no setter here; the account, token, storage keys and
 * options are user-scoped and writable. Default is a single synchronized instance that the whole
 * program shares. The base class converts each stored string to the property's type.
 */
using System;
using System.Configuration;

namespace Evvalin.Properties
{
    /// <summary>
    /// The program's settings: the two server addresses come from App.config, the account and
    /// storage keys are saved per user.
    /// </summary>
    sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized returns the same object with its access locked, so the cast back to
        /// Settings succeeds.
        /// </summary>
        static public Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("https://upload-service.example/")]
        public string cloudUrl
        {
            // With no setter the property is read-only, but the indexer still takes writes, and
            // the tests use it to hand the server settings on.
            get { return (string)this["cloudUrl"]; }
        }

        // Empty means Amazon S3 itself.
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string s3ServiceUrl
        {
            get { return (string)this["s3ServiceUrl"]; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string email
        {
            get { return (string)this["email"]; }
            set { this["email"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string cloudToken
        {
            get { return (string)this["cloudToken"]; }
            set { this["cloudToken"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool urlShortener
        {
            // The default is stored as the string "False", which the base class converts to bool.
            get { return (bool)this["urlShortener"]; }
            set { this["urlShortener"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool copyUrlBeforeUpload
        {
            get { return (bool)this["copyUrlBeforeUpload"]; }
            set { this["copyUrlBeforeUpload"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string awsAccessKey
        {
            get { return (string)this["awsAccessKey"]; }
            set { this["awsAccessKey"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string awsAccessSecret
        {
            get { return (string)this["awsAccessSecret"]; }
            set { this["awsAccessSecret"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string awsSessionToken
        {
            get { return (string)this["awsSessionToken"]; }
            set { this["awsSessionToken"] = value; }
        }

        /// <summary>
        /// The default lies in the past. The tests set a past time to force new keys to be fetched,
        /// then expect the value to be more than ten minutes ahead after the upload.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("2000-01-01T00:00:00")]
        public DateTime awsValidity
        {
            get { return (DateTime)this["awsValidity"]; }
            set { this["awsValidity"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string cloudBucket
        {
            get { return (string)this["cloudBucket"]; }
            set { this["cloudBucket"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string cloudS3Location
        {
            get { return (string)this["cloudS3Location"]; }
            set { this["cloudS3Location"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string cloudS3Path
        {
            get { return (string)this["cloudS3Path"]; }
            set { this["cloudS3Path"] = value; }
        }
    }
}
