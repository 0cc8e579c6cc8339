using GalviVia;

namespace CompactFrameworkPackageManager
{
    /// <summary>
    /// Numbers of the messages that PackageManager reads or sends to the field computer.
    /// </summary>
    public enum PMMsgType : uint
    {
        WM_TEST_FCA_ALL = 0xAAAA,
        WM_NEW_JOB_FILES_FCA_PM = 0xAE01,
        WM_RECEIVED_FCA_TM = GlobalInfo.WM_RECEIVE_INBOX_TM_PM,
        WM_VPN_DISCONNECTED_TM_FCA = GlobalInfo.WM_VPN_DISCONNECTED_TM_FCA,
        WM_STATUS_ALLOTHERS_READY_FCA = 0xAF01,
        WM_STATUS_SHUTDOWN_FCA_ALL = GlobalInfo.WM_STATUS_SHUTDOWN_FCA_ALL,
        WM_STATUS_VRAPACKAGEREADY_PM_FCA = GlobalInfo.WM_STATUS_VRAPACKAGEREADY_PM_FCA,
        WM_STATUS_INSTALLPACKAGEREADY_PM_FCA = GlobalInfo.WM_STATUS_INSTALLPACKAGEREADY_PM_FCA
    }

    /// <summary>
    /// Numbers of the messages that PackageManager sends to TransportManager.
    /// </summary>
    public enum TMMsgType : uint
    {
        WM_STATUS_ERROR_PM_FCA = GlobalInfo.WM_STATUS_ERROR_PM_FCA
    }
}
