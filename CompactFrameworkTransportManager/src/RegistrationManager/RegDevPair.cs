/*
 * Read-only holder for the three values parsed from a registration reply: registration key, device
 * id and VPN password.
 */
namespace RegistrationManager {
    public class RegDevPair {
        public string RegistrationKey {
            get {
                return this._sRegistration;
            }
        }

        public string DeviceId {
            get {
                return this._sDevice;
            }
        }

        public string RegistrationPassword {
            get {
                return this._sPassword;
            }
        }

        private string _sRegistration, _sDevice, _sPassword;

        /// <summary>
        /// Parameter order is key, device, password, the order in which DeviceRegistrator passes
        /// its three parts.
        /// </summary>
        public RegDevPair(string registrationKey, string deviceId, string vpnPassword) {
            this._sRegistration = registrationKey;
            this._sDevice = deviceId;
            this._sPassword = vpnPassword;
        }
    }
}
