/*
 * Queries a registration server over HTTP. The base URL starts as the WIRELESS_FILE_TRANSFER
 * address in WirelessDNS.siteList, so that list must be loaded before an instance is created, or
 * the field initializer throws. SetBase checks a candidate base and keeps it only when the server
 * answers with an X-Sellelin-Server header. GetRegistrationId asks getregistration.aspx about a
 * device and splits the reply into key, device id and VPN password. Each *Throws method raises
 * errors, and its wrapper returns the exception instead, with null meaning success.
 */
using System;
using System.Net;
using System.IO;
using CompactFrameworkTransportManager;

namespace RegistrationManager
{
    public class DeviceRegistrator
	{
        private string _sBase = CompactFrameworkTransportManager.WirelessDNS.siteList[(int)CompactFrameworkTransportManager.WirelessDNS.siteIndex.WIRELESS_FILE_TRANSFER].address;


        public string Base
        {
            get { return _sBase; }
        }


        public Exception SetBase(string baseStr)
        {
            Exception ex = null;
            try
            {
                SetBaseThrows(baseStr);
            }
            catch (Exception e)
            {
                ex = e;
            }
            return ex;
        }


        /// <summary>
        /// deviceId is replaced by the server's value only on success; the out values start as
        /// empty strings so they are defined when an exception is returned.
        /// </summary>
        public Exception GetRegistrationId(ref string deviceId, out string registrationKey, out string vpnPassword) {
            registrationKey = "";
            vpnPassword = "";
            Exception ex = null;
            try
            {
                RegDevPair regDevPair = GetRegistrationIdThrows(deviceId);
                deviceId = regDevPair.DeviceId;
                registrationKey = regDevPair.RegistrationKey;
                vpnPassword = regDevPair.RegistrationPassword;
            }
            catch (Exception e)
            {
                ex = e;
            }
            return ex;
        }


        public void SetBaseThrows(string baseStr)
        {
            if (baseStr == null)
            {
                // A null argument re-checks the current base instead of changing it.
                baseStr = _sBase;
            }

            WebResponse webResponse = null;
            try
            {
                string url = baseStr +"/";
                WebRequest webRequest = WebRequest.Create(url);
                // An error status or network failure throws here and leaves _sBase unchanged.
                webResponse = webRequest.GetResponse();
                string serverId = webResponse.Headers.Get("X-Sellelin-Server");
                if (serverId == null)
                {
                    throw new Exception("Bad URI");
                }
                else
                {
                    // Adopted after any reply carrying the header, whatever its value.
                    _sBase = baseStr;
                }    
            }
            catch (Exception e)
            {
                throw e;
            }
            finally {
                if (null != webResponse) webResponse.Close();
            }

            return;
        }


        public RegDevPair GetRegistrationIdThrows(string deviceId) {
            Debug(String.Format("GetRegistrationId(deviceId='{0}')", deviceId));
            WebResponse webResponse = null;
            StreamReader streamReader = null;
            string s = null;
            try {
                string url = Base + "/getregistration.aspx?dv=" + deviceId;
                WebRequest webRequest = WebRequest.Create(url);
                webResponse = webRequest.GetResponse();
                streamReader = new StreamReader(webResponse.GetResponseStream());
                s = streamReader.ReadToEnd();
            }
            catch (Exception e) {
                // Catch_Exception always throws, so a failed request never reaches the parsing
                // below.
                Catch_Exception(e);
            }
            finally {
                if (null != streamReader) streamReader.Close();
                if (null != webResponse) webResponse.Close();
            }

            if (null == s) {
                return null;
            }

            Debug("GetRegistrationId(): Response data: '"+s+"'\n");
            const string sNewLine = "\r\n";
            string[] result = CompactFrameworkHelperFunctions.CF_HelperFunctions.CF_SplitString(s, sNewLine, true);
            if (result.Length < 3) {
                Debug("Bad registration: did not obtain all data");
                throw new Exception("Bad registration: did not obtain all data");
            }
            // The first three parts become key, device id and password; any further parts are
            // ignored.
            string registrationKey = result[0];
            string deviceId2 = result[1];
            string vpnPassword = result[2];
            Debug("Returning Reg Code=" + registrationKey + ", Device Id=" + deviceId2 + ", VPN Password=" + vpnPassword);
            return new RegDevPair(registrationKey, deviceId2, vpnPassword);
        }


        /// <summary>
        /// Never returns normally: a non-web error, or one without a response, is rethrown as is;
        /// otherwise the server's response body becomes the message of a new Exception, so server
        /// error text reaches the caller.
        /// </summary>
        protected void Catch_Exception(Exception inEx)
        {
            WebResponse webResponse = null;
            StreamReader streamReader = null;

            WebException ex = inEx as WebException;
            
            if (ex == null || ex.Response == null)
			{
				throw inEx;
            }
            try {
                webResponse = ex.Response;
                streamReader = new StreamReader(webResponse.GetResponseStream());
                string response = streamReader.ReadToEnd();
                throw new Exception(response);
            }
            catch (Exception e) {
                throw e;
            }
            finally {
                if (null != webResponse) webResponse.Close();
                if (null != streamReader) streamReader.Close();
            }
        }


        /// <summary>
        /// Empty body, so the diagnostic strings built by callers are discarded.
        /// </summary>
        protected void Debug(string msg) {
        }
    }
}
