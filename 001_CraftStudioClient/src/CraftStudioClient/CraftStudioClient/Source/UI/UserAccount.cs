using System;

namespace CraftStudio
{
    /// <summary>
    /// User pictures come from the master server's web site, which is not reachable from here:
    /// the callback gets null and the callers show the default picture.
    /// </summary>
    static class UserAccount
    {
        public static void GetPicture(string _strUsername, Action<byte[]> _callback)
        {
            _callback(null);
        }
    }
}
