/*
 * Static settings shared across the program: per-platform path tables, VPN credentials,
 * window-message and queue constants, and coredll wrappers for stdio redirection and ShowWindow.
 * GetPlatformID picks a platform by probing for its executable. The index it returns serves as the
 * index into the path tables, so PlatformDir, MailboxRoot, DataDirectory, PlatformProcess and
 * PlatformThumbDrive must keep PLATFORMID order, with one entry per member including NONE.
 * RedirectStandardOutputInvk returns the old stdout path so callers can swap it back after a child
 * process runs.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;


namespace GalviVia
{
    class GlobalInfo
    {
        /// <summary>
        /// nCmdShow values for ShowWindowInvk; IsConnected passes SW_HIDE.
        /// </summary>
        public const int SW_HIDE = 0;
        public const int SW_SHOWNORMAL = 1;
        public const int SW_SHOWMINIMIZED = 2;
        public const int SW_SHOWMAXIMIZED = 3;

        /// <summary>
        /// NONE (3) is both the loop bound in GetPlatformID and the fallback index, so it selects
        /// the fourth entry of every path table.
        /// </summary>
        public enum PLATFORMID
        {
            VIPER_PRO, ENVIZIO_PRO, CRUIZER, NONE
        }

        /// <summary>
        /// Null until assigned elsewhere; ConnectVPN encodes both into the RasDial buffer and fails
        /// while either is null.
        /// </summary>
        public static string VPNLogin = null;
        public static string VPNPassword = null;
        /// <summary>
        /// Entry name that ConnectVPN places at the start of the dial parameters.
        /// </summary>
        public const string VPNNAME = "VPN";
        public const int FILE_SIZE_LIMIT = 20000000;
        public static string[] PlatformDir = new string[] { "D:\\Viper\\Bin", "\\Storage Card\\ePro", "\\hard disk\\miniz", "c:\\temp" };
        public static string[] MailboxRoot = new string[] { "D:\\Viper", "\\Storage Card\\ePro\\File Transfer", "\\hard disk", "c:\\temp" };
        public static string[] DataDirectory = new string[] { "D:\\Viper", "\\Storage Card\\ePro", "\\hard disk", "C:\\ePro\\WorkOrders" };
        /// <summary>
        /// Joined with the same-index PlatformDir to detect the platform; e.g. if
        /// D:\Viper\Bin\zulu.exe exists, the result is VIPER_PRO.
        /// </summary>
        public static string[] PlatformProcess = new string[] { "zulu.exe", "eProCE.exe", "miniz.exe", "miniz.exe" };
        public static string[] PlatformThumbDrive = new string[] { "D:\\", "hard disk", "usb hard disk", "none" };
        public static string xmlFilePath = "";
        public static string xmlFileTransferHistoryPath = "";


        //for vipro do UI
        public const string LOCAL_OUTBOX = "\\MailBox\\Outbox";
        public const string LOCAL_INBOX = "\\MailBox\\Inbox";

        // window process names
        public const string WP_TRANSPORT_MANAGER = "TransportManager";
        public const string WP_PACKAGE_MANAGER = "PackageManager";
        public const string WP_REGISTRATION_MANAGER = "RegistrationManager";

        // messages between the components
        public const uint WM_ETHERNET_FREE_FCA_TM = 0xAD00;
        public const uint WM_ETHERNET_USED_FCA_TM = 0xAD01;
        public const uint WM_TRANSFER_NOW_FCA_TM = 0xAD09;
        public const uint WM_REGISTER_NOW_FCA_TM = 0xAD0A;
        public const uint WM_REG_STATUS_FCA_TM = 0xAD0C;
        public const uint WM_RECEIVE_INBOX_TM_PM = 0xDE02;
        public const uint WM_VPN_CONNECTED_TM_PM = 0xDE04;
        public const uint WM_VPN_DISCONNECTED_TM_PM = 0xDE05;
        public const uint WM_RECEIVE_INBOX_TM_FCA = 0xDA02;
        public const uint WM_VPN_CONNECTED_TM_FCA = 0xDA04;
        public const uint WM_VPN_DISCONNECTED_TM_FCA = 0xDA05;
        public const uint WM_VPN_FAIL_TO_CONNECT_TM_FCA = 0xDA06;
        public const uint WM_REGISTER_COMPLETE_TM_FCA = 0xDA0B;
        public const uint WM_REGISTER_FAILED_TM_FCA = 0xDA1B;
        public const uint WM_TRANSFER_COMPLETE_TM_FCA = 0xDA0C;
        public const uint WM_MACHINE_IS_REGISTERED_TM_FCA = 0xDA0D;
        public const uint WM_UPLOAD_COMPLETED_TM_FCA = 0xDA0E;
        public const uint WM_UPLOAD_FAILED_TM_FCA = 0xDA0F;
        public const uint WM_DOWNLOAD_FAILED_TM_FCA = 0xDA10;
        public const uint WM_STATUS_NEEDDISKSPACE_PM_FCA = 0xEA10;
        public const uint WM_STATUS_PACKAGEERROR_PM_FCA = 0xEA11;
        public const uint WM_STATUS_ERROR_PM_FCA = 0xEAFF;
        public const uint WM_STATUS_VRAPACKAGEREADY_PM_FCA = 0xEA01;
        public const uint WM_STATUS_INSTALLPACKAGEREADY_PM_FCA = 0xEA02;
        public const uint WM_STATUS_SHUTDOWN_FCA_ALL = 0xAF00;

        // message queues
        public const int MAX_QUE_MSGS = 10;
        /// <summary>
        /// CustomMessage packs each payload into a buffer of this same 1024-byte size.
        /// </summary>
        public const int MAX_QUE_BUFFER_SIZE = 1024;
        public const string PM_READQUE_NAME = "TmFcToPmQueue";
        public const string TM_READQUE_NAME = "PmFcToTmQueue";
        public const string FC_READQUE_NAME = "TmPmToFcQueue";

        public static CompactFrameworkTransportManager.SettingsXML settings;

        /// <summary>
        /// Called with id 1 for standard output; pwszBuf receives UTF-16 text.
        /// </summary>
        [DllImport("coredll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern Int32 GetStdioPathW(
            UInt32 id,
            Byte[] pwszBuf,
            ref UInt32 lpdwLength
            );

        // Sets the path of a stdio stream
        [DllImport("coredll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern Int32 SetStdioPathW(
            UInt32 id,
            Byte[] pwszBuf
            );

                [DllImport("coredll.dll", CharSet = CharSet.Unicode, EntryPoint = "ShowWindow")]
                private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        
        public static int GetPlatformID()
        {
            // Checks VIPER_PRO, ENVIZIO_PRO and CRUIZER in that order and returns the first whose
            // executable exists, so if several are present the lowest index wins.
            for (int iTest = 0; iTest < (int)PLATFORMID.NONE; iTest++)
            {
                if (File.Exists(PlatformDir[iTest] + "\\" + PlatformProcess[iTest]))
                {
                    return iTest;
                }
            }
            return (int)PLATFORMID.NONE;
        }

        public static string GetBaseURL()
        {
            int platformID = GetPlatformID();
            string slotFile = MailboxRoot[platformID] + "\\SERVER.txt";
            if (File.Exists(slotFile))
            {
                StreamReader theReader = new StreamReader(slotFile);
                theReader.Close();
            }
            return null;
        }

        /// <summary>
        /// Saves the current standard output file path (for this application).
        /// </summary>
        /// <param name="newStdOut">a full path to the default (console) output.  This file will be opened.</param>
        /// <returns>the previous stdout location, a Unicode string</returns>
        public static string RedirectStandardOutputInvk(string newStdOut)
        {
            try
            {
                // 512 bytes hold 256 two-byte characters, the count passed in bufLen.
                Byte[] pathBuf = new Byte[512];
                UInt32 bufLen = 256;

                // Get stdout path
                Int32 success = GlobalInfo.GetStdioPathW(
                    1,
                    pathBuf,
                    ref bufLen);

                // Bail if the call failed
                if (0 == success)
                {
                    // A failed lookup returns null before stdout is changed, so nothing needs
                    // restoring.
                    return null;
                }

                // Byte arrays are passed through as raw bytes, so the UTF-16 string needs its
                // terminator appended explicitly.
                Byte[] newPathBuf = System.Text.Encoding.Unicode.GetBytes(newStdOut + "\0");

                // Set stdout path
                success = GlobalInfo.SetStdioPathW(
                    1,
                    newPathBuf);

                // Only interpret oldStdOut
                if (1 == success)
                {
                    // Only a result of exactly 1 counts as success; the whole 512-byte buffer is
                    // decoded and trailing NULs are trimmed to recover the previous path.
                    return System.Text.Encoding.Unicode.GetString(pathBuf, 0, pathBuf.Length).TrimEnd('\0');
                }
                else
                {
                    // If setting fails, null is returned even though the old path was read, and
                    // callers then skip restoring.
                    return null;
                }
            }
            catch
            {
                // Any exception yields null, the same as a failed call.
                return null;
            }
        }

        /// <summary>
        /// Public wrapper over the private ShowWindow import; returns its result unchanged.
        /// </summary>
        public static bool ShowWindowInvk(IntPtr hWnd, int nCmdShow)
        {
            return ShowWindow(hWnd, nCmdShow);
        }
    }
}
