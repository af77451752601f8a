using System;
using System.Diagnostics;

namespace CraftStudioCommon
{
    // What both programs hand to the desktop
    public static class Shell
    {
        // Links and folders: Mono on Linux doesn't hand them to the desktop itself, xdg-open does
        public static void OpenURL(string _strURL)
        {
            try
            {
                Process.Start(_strURL);
            }
            catch (System.ComponentModel.Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Process.Start("xdg-open", "\"" + _strURL + "\"");
            }
        }
    }
}
