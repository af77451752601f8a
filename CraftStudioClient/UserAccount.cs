using System;
using System.Net;

namespace CraftStudio
{
    /// <summary>
    /// User pictures, downloaded from the web site that the account link names.
    /// The callback gets null on any failure and the callers show the default picture.
    /// </summary>
    static class UserAccount
    {
        public const string PictureAddress = "http://games-portal.example/users/{0}/picture.png";

        public static void GetPicture(string _strUsername, Action<byte[]> _callback)
        {
            var webClient = new WebClient();
            webClient.Proxy = null;
            // The callback receives null when the download was cancelled or failed, and the
            // downloaded bytes otherwise.
            webClient.DownloadDataCompleted += (_sender, _e) => _callback(_e.Cancelled || _e.Error != null ? null : _e.Result);
            // The username is escaped so it fills exactly one placeholder.
            webClient.DownloadDataAsync(new Uri(string.Format(PictureAddress, Uri.EscapeDataString(_strUsername))));
        }
    }
}
