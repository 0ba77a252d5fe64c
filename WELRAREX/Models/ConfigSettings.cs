/*
 * Holds login, session and proxy settings for XML serialization and, for members marked
 * DataMember, data-contract serialization. A config is valid with either a session pair or full
 * credentials. Equality compares field values rather than references. UpdateProxySettings takes
 * only the proxy group from another instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using DRCommon;
using Newtonsoft.Json;

namespace WELRAREX.Models
{
    [DataContract()]
    public class ConfigSettings
    {
        /// <summary>
        /// UserName and Password have no DataMember, so under the DataContract opt-in model only
        /// XML serialization carries them.
        /// </summary>
        [XmlAttribute]
        public string UserName { get; set; }

        [XmlAttribute]
        public string Password { get; set; }

        [DataMember(Name = "sessionId"), XmlAttribute()]
        public string SessionId { get; set; }

        [DataMember(Name = "csrfToken"), XmlAttribute()]
        public string CsrfToken { get; set; }

        [DataMember(Name = "serverUrl"), XmlAttribute()]
        public string ServerUrl { get; set; }

        [DataMember(Name = "accountType"), XmlAttribute()]
        public string AccountType { get; set; }

        [DataMember(Name = "userPermissions"), XmlAttribute()]
        public List<string> UserPermissions { get; set; }

        #region proxy

        [DataMember(Name = "useProxy"), XmlAttribute()]
        public bool UseProxy { get; set;}

        [DataMember(Name = "proxyUrl"), XmlAttribute()]
        public string ProxyUrl { get; set; }

        [DataMember(Name = "proxyUserName"), XmlAttribute()]
        public string ProxyUserName { get; set; }

        [DataMember(Name = "proxyPassword"), XmlAttribute()]
        public string ProxyPassword { get; set; }

        [DataMember(Name = "bypassProxy"), XmlAttribute()]
        public bool BypassProxy { get; set; }

        [DataMember(Name = "bypassAddresses"), XmlAttribute()]
        public string BypassAddresses { get; set; }

        /// <summary>
        /// Uses the same ';' separator that BypassAddressesArray splits on, so splitting this value
        /// yields two entries.
        /// </summary>
        public string DefaultByPassList
        {
            get
            {
                return string.Join(";", DefaultServerUrl, DefaultStaticUrl);
            }
        }

        /// <summary>
        /// Returns null when BypassAddresses is null. An empty string gives a one-element array
        /// holding "", and a trailing ';' gives an empty last entry.
        /// </summary>
        public string[] BypassAddressesArray
        {
            get
            {
                if (this.BypassAddresses == null)
                {
                    return null;
                }

                return this.BypassAddresses.Split(';');
            }
        }

        #endregion

        public string DefaultServerUrl
        {
            get
            {
                return "https://app.syncservice.example";
            }
        }


        public string DefaultStaticUrl
        {
            get
            {
                return "https://static.syncservice.example";
            }
        }

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, this is true when both the token and the session
        /// id are non-blank. It is also true when user name, password and server URL are all
        /// non-blank. For example, a session pair with no password passes.
        /// </summary>
        public bool IsValidConfig()
        {
            return !string.IsNullOrWhiteSpace(this.CsrfToken) && !string.IsNullOrWhiteSpace(this.SessionId) ||
                   !string.IsNullOrWhiteSpace(this.UserName) && !string.IsNullOrWhiteSpace(this.Password) && !string.IsNullOrWhiteSpace(this.ServerUrl);
        }

        /// <summary>
        /// Object.Equals with null avoids recursing into this operator. Two nulls are equal, and
        /// exactly one null is unequal. AccountType, UserPermissions, BypassProxy and
        /// BypassAddresses are not compared, so instances differing only there are equal.
        /// </summary>
        public static bool operator ==(ConfigSettings x, ConfigSettings y)
        {
            if (System.Object.Equals(x, null) && System.Object.Equals(y, null))
            {
                return true;
            }

            if (!Object.Equals(x, null) && Object.Equals(y, null) || Object.Equals(x, null) && !Object.Equals(y, null))
            {
                return false;
            }

            return 
                x.UserName == y.UserName &&
                x.Password == y.Password &&
                x.CsrfToken == y.CsrfToken &&
                x.SessionId == y.SessionId &&
                x.ServerUrl == y.ServerUrl &&
                x.UseProxy == y.UseProxy &&
                x.ProxyUserName == y.ProxyUserName &&
                x.ProxyPassword == y.ProxyPassword &&
                x.UseProxy == y.UseProxy &&
                x.ProxyUrl == y.ProxyUrl;

        }

        public static bool operator !=(ConfigSettings x, ConfigSettings y)
        {
            return !(x == y);
        }

        /// <summary>
        /// A constant keeps the hash consistent with the field-based equality for every pair of
        /// instances.
        /// </summary>
        public override int GetHashCode()
        {
            return 0; 
        }

        /// <summary>
        /// Null and non-ConfigSettings arguments give false; otherwise the result comes from
        /// operator ==.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            return obj is ConfigSettings && this == (ConfigSettings)obj;
        }

        /// <summary>
        /// A null permission list gives false. Otherwise each entry is tested against perm with
        /// CmpNoCase, and the first match makes the result true.
        /// </summary>
        public bool HasPermission(string perm) 
        {
            return this.UserPermissions != null && this.UserPermissions.FirstOrDefault(b => b.CmpNoCase(perm)) != null;
        }


        /// <summary>
        /// Copies the six proxy fields; configSettings must not be null. Credentials, session and
        /// server URL are left as they were.
        /// </summary>
        public void UpdateProxySettings(ConfigSettings configSettings)
        {
            this.ProxyUrl = configSettings.ProxyUrl;
            this.ProxyUserName = configSettings.ProxyUserName;
            this.ProxyPassword = configSettings.ProxyPassword;
            this.UseProxy = configSettings.UseProxy;
            this.BypassAddresses = configSettings.BypassAddresses;
            this.BypassProxy = configSettings.BypassProxy;
        }
    }
}
