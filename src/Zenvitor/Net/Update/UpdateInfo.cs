/*
 * Plain data holder for one update: text fields for title, product, executable path, download
 * location, checksum, changelog, advertisement and display language, plus the available and
 * installed versions. The constructor sets every string to empty except FullUpdate, which starts
 * as "1", and leaves both versions null. The properties only store and return values, with no
 * checks or conversions.
 */
using System;
using System.Diagnostics;

namespace Zenvitor.Net.Update
{
    public class UpdateInfo
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _Title;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _ProductName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _ExecutablePath;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _DownloadURL;

        /// <summary>
        /// Holds the checksum as given; this class neither computes nor verifies it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _MD5;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _FullUpdate;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _Changelog;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _Advertisement;

        /// <summary>
        /// Neither version field is set by the constructor, so both stay null until assigned and a
        /// comparison on a fresh instance sees null.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Version _AvalibleVersion;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Version _InstalledVersion;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _DisplayLanguageName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _DisplayLanguageCode;

        /// <summary>
        /// Starting strings as empty rather than null lets any text field be read or concatenated
        /// before it is filled; a null assigned later is still stored as given.
        /// </summary>
        public UpdateInfo()
        {
            Title = string.Empty;
            ProductName = string.Empty;
            ExecutablePath = string.Empty;
            DownloadURL = string.Empty;
            MD5 = string.Empty;
            // Kept as text rather than a flag; a new instance reports "1" until something sets
            // another value.
            FullUpdate = "1";
            Changelog = string.Empty;
            Advertisement = string.Empty;
            DisplayLanguageName = string.Empty;
            DisplayLanguageCode = string.Empty;
        }

        public string Title
        {
            [DebuggerNonUserCode]
            get { return this._Title; }
            [DebuggerNonUserCode]
            set { this._Title = value; }
        }

        public string ProductName
        {
            [DebuggerNonUserCode]
            get { return this._ProductName; }
            [DebuggerNonUserCode]
            set { this._ProductName = value; }
        }

        public string ExecutablePath
        {
            [DebuggerNonUserCode]
            get { return this._ExecutablePath; }
            [DebuggerNonUserCode]
            set { this._ExecutablePath = value; }
        }

        public string DownloadURL
        {
            [DebuggerNonUserCode]
            get { return this._DownloadURL; }
            [DebuggerNonUserCode]
            set { this._DownloadURL = value; }
        }

        public string MD5
        {
            [DebuggerNonUserCode]
            get { return this._MD5; }
            [DebuggerNonUserCode]
            set { this._MD5 = value; }
        }

        public string FullUpdate
        {
            [DebuggerNonUserCode]
            get { return this._FullUpdate; }
            [DebuggerNonUserCode]
            set { this._FullUpdate = value; }
        }

        public string Changelog
        {
            [DebuggerNonUserCode]
            get { return this._Changelog; }
            [DebuggerNonUserCode]
            set { this._Changelog = value; }
        }

        public string Advertisement
        {
            [DebuggerNonUserCode]
            get { return this._Advertisement; }
            [DebuggerNonUserCode]
            set { this._Advertisement = value; }
        }

        public Version AvalibleVersion
        {
            [DebuggerNonUserCode]
            get { return this._AvalibleVersion; }
            [DebuggerNonUserCode]
            set { this._AvalibleVersion = value; }
        }

        public Version InstalledVersion
        {
            [DebuggerNonUserCode]
            get { return this._InstalledVersion; }
            [DebuggerNonUserCode]
            set { this._InstalledVersion = value; }
        }

        /// <summary>
        /// Name and code are separate fields with no link between them, so setting one leaves the
        /// other unchanged.
        /// </summary>
        public string DisplayLanguageName
        {
            [DebuggerNonUserCode]
            get { return this._DisplayLanguageName; }
            [DebuggerNonUserCode]
            set { this._DisplayLanguageName = value; }
        }

        public string DisplayLanguageCode
        {
            [DebuggerNonUserCode]
            get { return this._DisplayLanguageCode; }
            [DebuggerNonUserCode]
            set { this._DisplayLanguageCode = value; }
        }
    }
}
