/*
 * Brings up and tears down a RAS VPN connection on Windows CE through coredll, and checks
 * reachability by pinging a configured host. Connect wraps ConnectVPN, which packs the entry name
 * and the static GlobalInfo credentials into a raw parameter buffer for RasDial and hands back the
 * connection handle. That handle is what Disconnect later passes to RasHangUp. IsConnected does
 * not use the handle: it runs Ping.exe with standard output pointed at a file, then scans that
 * file for error codes. It reads WirelessDNS.siteList, so a WirelessDNS must have been constructed
 * first, or the lookup throws and the check reports false.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.IO;
using GalviVia;

namespace CompactFrameworkTransportManager
{
    class ConnectionManager
    {
        [DllImport("coredll")]
        public extern static uint RasDial(IntPtr dialExtensions, IntPtr phoneBookPath, IntPtr rasDialParam, uint NotifierType, IntPtr notifier, ref IntPtr pRasConn);

        [DllImport("coredll")]
        public extern static uint RasHangUp(IntPtr pRasConn);

        /// <summary>
        /// Character limits for the RASCONNSTATUS string fields; each SizeConst below adds one for
        /// the terminating character.
        /// </summary>
        private const int RAS_MaxDeviceType = 16;
        private const int RAS_MaxPhoneNumber = 128;
        private const int RAS_MaxDeviceName = 128;
        /// <summary>
        /// Base values for the enum's paused and finished groups below.
        /// </summary>
        private const int RASCS_PAUSED = 0x1000;
        private const int RASCS_DONE = 0x2000;

        /// <summary>
        /// Members without an initializer count up from the previous one: RASCS_OpenPort is 0
        /// through RASCS_Projected at 18, RASCS_RetryAuthentication follows Interactive as 0x1001
        /// up to PasswordExpired at 0x1003, and Disconnected is 0x2001.
        /// </summary>
        public enum RASCONNSTATE
        {
            RASCS_OpenPort,
            RASCS_PortOpened,
            RASCS_ConnectDevice,
            RASCS_DeviceConnected,
            RASCS_AllDevicesConnected,
            RASCS_Authenticate,
            RASCS_AuthNotify,
            RASCS_AuthRetry,
            RASCS_AuthCallback,
            RASCS_AuthChangePassword,
            RASCS_AuthProject,
            RASCS_AuthLinkSpeed,
            RASCS_AuthAck,
            RASCS_ReAuthenticate,
            RASCS_Authenticated,
            RASCS_PrepareForCallback,
            RASCS_WaitForModemReset,
            RASCS_WaitForCallback,
            RASCS_Projected,
            RASCS_Interactive = RASCS_PAUSED,
            RASCS_RetryAuthentication,
            RASCS_CallbackSetByCaller,
            RASCS_PasswordExpired,
            RASCS_Connected = RASCS_DONE,
            RASCS_Disconnected
        };

        /// <summary>
        /// ByValTStr strings are embedded in the struct rather than pointed to, so its size is
        /// fixed by the SizeConst values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct RASCONNSTATUS
        {
            [MarshalAs(UnmanagedType.I4)]
            public int dwSize;
            [MarshalAs(UnmanagedType.I4)]
            public int rasconnstate;
            [MarshalAs(UnmanagedType.I4)]
            public int dwError;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
            public string szDeviceType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
            public string szDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxPhoneNumber + 1)]
            public string szPhoneNumber;
        }

        /// <summary>
        /// method used to start the connection to the VPN
        /// </summary>
        public uint Connect(out IntPtr RasConn)
        {
            uint ret = 0;
            LoggingFacilities.Log.MessageLine("VPN STATUS: Attempting RasDial Connect.");

            // Stays zero unless RasDial writes a handle back; ConnectVPN receives this same
            // variable by out.
            RasConn = IntPtr.Zero;

            try
            {
                // Any RasDial return code is passed back as is; the log line below is written
                // whenever no exception occurred, whatever that code was.
                ret = ConnectVPN(out RasConn);
                LoggingFacilities.Log.MessageLine("VPN STATUS: RasDial Connected.");
            }
            catch (Exception e)
            {
                LoggingFacilities.Log.MessageLine("ERROR: " + e.ToString());
                // Exceptions, including a null VPNLogin or VPNPassword rejected by GetBytes, are
                // reported as 1.
                ret = 1;
            }

            return ret;
        }

        /// <summary>
        /// dials the VPN entry with the stored login and password
        /// </summary>
        public unsafe uint ConnectVPN(out IntPtr RasConn)
        {
            uint ret = 0;
            RasConn = IntPtr.Zero;
            // Zero-filled, so each string written below is followed by zero bytes, and unused gaps
            // stay zero.
            byte[] data = new byte[1464];

            // Pinned so the raw pointer and the address handed to RasDial stay valid for the whole
            // call.
            fixed (byte* pData = data)
            {
                byte* ptr = pData;

                // The first four bytes carry the total buffer size, 1464.
                Marshal.WriteInt32((IntPtr)ptr, data.Length);
                ptr += 4;

                // Entry name as UTF-16 from offset 4; "VPN" takes 6 bytes, ending at offset 10.
                foreach (byte b in System.Text.UnicodeEncoding.Unicode.GetBytes(GlobalInfo.VPNNAME))
                {
                    Marshal.WriteByte((IntPtr)ptr, b);
                    ptr += 1;
                }

                // Each field restarts from its own fixed offset from the buffer start, not from
                // where the previous string ended.
                ptr = pData + 402;
                foreach (byte b in System.Text.UnicodeEncoding.Unicode.GetBytes(GlobalInfo.VPNLogin))
                {
                    Marshal.WriteByte((IntPtr)ptr, b);
                    ptr += 1;
                }

                ptr = pData + 916;
                foreach (byte b in System.Text.UnicodeEncoding.Unicode.GetBytes(GlobalInfo.VPNPassword))
                {
                    Marshal.WriteByte((IntPtr)ptr, b);
                    ptr += 1;
                }

                // Only the packed buffer is supplied; no extensions, phone book path or notifier
                // are passed, and the handle comes back through RasConn.
                ret = RasDial(IntPtr.Zero, IntPtr.Zero, (IntPtr)pData, 0, IntPtr.Zero, ref RasConn);
            }

            return ret;
        }


        /// <summary>
        /// disconnects from the VPN
        /// </summary>
        public void Disconnect(IntPtr RasConn)
        {
            // The RasHangUp return code is not passed back to the caller.
            RasHangUp(RasConn);
        }

        /// <summary>
        /// checks to see if we are currently connected
        /// </summary>
        public bool IsConnected()
        {
            // Without this executable the check reports false at once.
            string exeFilename = "\\WINDOWS\\Ping.exe";

            if (!File.Exists(exeFilename))
            {
                LoggingFacilities.Log.MessageLine("ERROR: \\WINDOWS\\Ping.exe Not Found");
                return false;
            }

            string oldStdOut = null;
            try
            {
                string stdOutFilename = "\\stdout.txt";
                // Returns the previous stdout path, or null when redirection failed; that null
                // decides both whether the ping window is hidden and whether stdout is restored
                // later.
                oldStdOut = GlobalInfo.RedirectStandardOutputInvk(stdOutFilename);

                ProcessStartInfo p0 = new ProcessStartInfo();
                p0.FileName = exeFilename;
                // Pings the WIRELESS_TELTETO_HOME entry once with a 3000 ms timeout.
                p0.Arguments = WirelessDNS.siteList[(int)WirelessDNS.siteIndex.WIRELESS_TELTETO_HOME].address + " -n 1 -w 3000";
                p0.UseShellExecute = false;

                Process p1 = new Process();
                p1.StartInfo = p0;
                p1.Start();

                if (null == oldStdOut)
                {
                    GlobalInfo.ShowWindowInvk(p1.MainWindowHandle, GlobalInfo.SW_HIDE);
                }

                // Polls every 250 ms with no upper limit, so the call blocks for as long as Ping
                // runs.
                while (!p1.HasExited)
                {
                    System.Threading.Thread.Sleep(250);
                }
                p1.Close();

                if (null != oldStdOut)
                {
                    // Restored before the file is read, so the redirection covers only the ping
                    // run.
                    GlobalInfo.RedirectStandardOutputInvk(oldStdOut);
                }

                if (!File.Exists(stdOutFilename))
                {
                    LoggingFacilities.Log.MessageLine("ERROR: 'newStdOut' Not Found");
                    return false;
                }

                // Starts true, so output with no line containing "error" counts as connected.
                bool retVal = true;
                String strLine, tempLine, numLine, errorLine = "error";
                int index;
                StreamReader srFile = new StreamReader(stdOutFilename);
                // Reads until Peek returns end of stream (-1) or a NUL character (0).
                while (srFile.Peek() > 0)
                {
                    strLine = srFile.ReadLine();
                    // Lowercased so "Error" and "ERROR" also match.
                    strLine = strLine.ToLower();
                    index = strLine.IndexOf(errorLine);
                    if (index > -1)
                    {
                        numLine = "";
                        // Only the text after the word is searched for the number.
                        strLine = strLine.Substring(index + errorLine.Length).Trim();
                        for (int i = 0; i < strLine.Length; i++)
                        {
                            char tempChar = strLine[i];
                            // Collects ASCII digits 0-9 from the rest of the line, skipping other
                            // characters, capped at five; e.g. "error: 11010." yields 11010 and
                            // "error code 1-10-5" yields 1105.
                            if (tempChar >= 48 && tempChar <= 57)
                            {
                                numLine = numLine + strLine[i];
                                if (numLine.Length == 5)
                                    break;
                            }
                        }
                        // A line with "error" but no digits gives 0, which fails the check below.
                        int num = numLine.Length == 0 ? 0 : Convert.ToInt32(numLine);

                        // Any error code other than 11000 ends the scan with false; a line whose
                        // code is 11000 leaves the result unchanged.
                        if (num != 11000)
                        {
                            retVal = false;
                            break;
                        }
                    }
                }
                srFile.Close();
                // Deleted so the next call cannot read this output again; this happens only on the
                // normal path.
                File.Delete(stdOutFilename);

                return retVal;
            }
            catch (Exception e)
            {
                LoggingFacilities.Log.MessageLine("Error in IsConnected(): " + e.Message);
                // Stdout is restored here too, because an exception may come after redirection but
                // before the normal restore.
                if (null != oldStdOut)
                {
                    GlobalInfo.RedirectStandardOutputInvk(oldStdOut);
                }
                return false;
            }
        }
    }
}
