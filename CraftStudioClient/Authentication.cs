using System;
using System.IO;
using CraftStudioMasterCommon;

namespace CraftStudio
{
    /// <summary>
    /// The account the client runs under. The separate launcher stores the credentials in
    /// DataPath/Authentication.txt (line 1: username, line 2: password); the account type comes
    /// from the master server once connected, offline it is the unpaid type.
    /// </summary>
    class Authentication
    {
        public const string FileName = "Authentication.txt";
        public const UserAccountType OfflineAccountType = UserAccountType.Free;

        public string Username { get; private set; }
        public string Password { get; private set; }
        public UserAccountType AccountType { get; set; }

        /// <summary>
        /// Any account type not listed here counts as premium, including types added to
        /// UserAccountType later.
        /// </summary>
        public bool IsPremium
        {
            get
            {
                switch (AccountType)
                {
                    case UserAccountType.Free:
                    case UserAccountType.Basic:
                    case UserAccountType.BetaTester:
                        return false;
                    default:
                        return true;
                }
            }
        }

        /// <summary>
        /// Starts with empty credentials and the offline account type. A missing file, or missing
        /// lines in it, leave those defaults in place.
        /// </summary>
        public Authentication(string _strDataPath)
        {
            Username = "";
            Password = "";
            AccountType = OfflineAccountType;

            string strPath = Path.Combine(_strDataPath, FileName);
            if (!File.Exists(strPath))
                return;

            string[] astrLines = File.ReadAllLines(strPath);
            if (astrLines.Length > 0)
                Username = astrLines[0].Trim();
            if (astrLines.Length > 1)
                Password = astrLines[1];
        }
    }
}
