/*
 * Wraps the /tech endpoints of the Telreria central host for a technician client. CentralHost
 * derives from RESTClient and keeps ClientGuid, TechPublicKey and TechClientVersion as named
 * entries in nvc. It exposes the endpoint calls through the nested Tech object held in its tech
 * field. Each Tech method builds a path under /tech and sends it through the owning CentralHost's
 * Get, Put or Delete. It then hands the response string to Deserialize together with an empty
 * instance of the expected type. PUT bodies are Newtonsoft-serialized JSON sent as UTF-8
 * application/json, and GetOptionCached uses a Keys instance as a local fallback when
 * HasLastException reports a failure.
 */
using System;
using System.Windows;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text;
using Telreria;

namespace TechClient
{
    public class CentralHost : RESTClient
    {
        /// <summary>
        /// Both properties read and write the named entries in nvc; the setter removes the current
        /// entry and then adds the new value.
        /// </summary>
        public String ClientGuid { get { return nvc.Get("ClientGuid"); } set { nvc.Remove("ClientGuid"); nvc.Add("ClientGuid", value); } }
        public String TechPublicKey { get { return nvc.Get("TechPublicKey"); } set { nvc.Remove("TechPublicKey"); nvc.Add("TechPublicKey", value); } }

        /// <summary>
        /// Entry point for the /tech endpoint calls, created in the constructor and bound to this
        /// instance.
        /// </summary>
        public Tech tech;

        /// <summary>
        /// clientGuid must be non-null, since it is upper-cased here. TechPublicKey starts empty
        /// until set through its property, and TechClientVersion comes from
        /// Telreria.Consts.Version.
        /// </summary>
        public CentralHost(String centralHostAddress, String clientGuid) : base(centralHostAddress, 10)
        {
            nvc.Add("ClientGuid", clientGuid.ToUpper());
            nvc.Add("TechPublicKey", "");
            nvc.Add("TechClientVersion", Telreria.Consts.Version);
            tech = new Tech(this);
        }

        /// <summary>
        /// Groups the endpoint calls and holds no state beyond the host it sends through, so every
        /// call shares that host's entries and its last-exception state.
        /// </summary>
        public class Tech
        {
            private CentralHost centralHost;

            public Tech(CentralHost centralHost)
            {
                this.centralHost = centralHost;
            }


            /// <summary>
            /// List of account infos.
            /// </summary>
            public List<Telreria.RESTData.AccountInfo> GetAccountInfoList()
            {
                String responseString = centralHost.Get("/tech/account_info/list");
                return centralHost.Deserialize(responseString, new List<Telreria.RESTData.AccountInfo>());
            }

            /// <summary>
            /// DomainId is appended as decimal text, so 42 gives /tech/account_info/history/42.
            /// </summary>
            public List<Telreria.RESTData.ArchiveAccountInfo> GetArchiveAccountInfoList(int DomainId)
            {
                String responseString = centralHost.Get("/tech/account_info/history/" + DomainId.ToString());
                return centralHost.Deserialize(responseString, new List<Telreria.RESTData.ArchiveAccountInfo>());
            }

            public List<Telreria.RESTData.TechPasswordArchive> GetArchiveTechPasswordInfoList(int TechPasswordId)
            {
                String responseString = centralHost.Get("/tech/techpassword/history/" + TechPasswordId.ToString());
                return centralHost.Deserialize(responseString, new List<Telreria.RESTData.TechPasswordArchive>());
            }

            /// <summary>
            /// Sends the technician's names and public key as a Telreria.RESTData.Tech JSON object
            /// with PUT to /tech/info, and returns the server's SimpleReturn.
            /// </summary>
            public Telreria.RESTData.SimpleReturn PostKeyInfo(String PublicKey, String Name, String FirstName, String LastName)
            {
                HttpContent content = new StringContent(JsonConvert.SerializeObject(new Telreria.RESTData.Tech() { Name = Name, FirstName = FirstName, LastName = LastName, PublicKey = PublicKey }), System.Text.Encoding.UTF8, "application/json");
                String responseString = centralHost.Put("/tech/info", content);
                return centralHost.Deserialize(responseString, new Telreria.RESTData.SimpleReturn());
            }



            public List<Telreria.RESTData.TechPassword> GetTechPasswordList()
            {
                String responseString = centralHost.Get("/tech/techpassword");
                return centralHost.Deserialize(responseString, new List<Telreria.RESTData.TechPassword>());
            }

            /// <summary>
            /// Returns the raw response text for the named option without deserializing it.
            /// </summary>
            public String GetOption(String Name)
            {
                return centralHost.Get("/tech/option/" + Name);
            }


            /// <summary>
            /// Clears the host's last exception first, so HasLastException reflects only this
            /// request. On success the value is saved at once under "CentralHost." + Name in the
            /// Keys options file. On failure the last saved value is returned instead, or "" if
            /// none was ever saved. For example, Name "Foo" is stored in and later read back from
            /// the option CentralHost.Foo.
            /// </summary>
            public String GetOptionCached(String Name, Keys Keys)
            {
                centralHost.ClearLastException();
                String result = GetOption(Name);
                if (centralHost.HasLastException())
                {
                    result = Keys.GetOptionString("CentralHost." + Name);
                }
                else
                {
                    Keys.SetOptionString("CentralHost." + Name, result, true);
                }
                return result;
            }


            /// <summary>
            /// The id appears both in the path and in the JSON body; the encrypted user name and
            /// password are passed through exactly as given.
            /// </summary>
            public Telreria.RESTData.SimpleReturn PostTechPassword(int TechPasswordId, String Name, String Description, String Site, String EncryptedUserName, String EncryptedPassword)
            {
                HttpContent content = new StringContent(JsonConvert.SerializeObject(new Telreria.RESTData.TechPassword() { TechPasswordId = TechPasswordId, Name = Name, Site = Site, Description = Description, EncryptedPassword = EncryptedPassword, EncryptedUserName = EncryptedUserName }), System.Text.Encoding.UTF8, "application/json");
                String responseString = centralHost.Put("/tech/techpassword/" + TechPasswordId.ToString(), content);
                return centralHost.Deserialize(responseString, new Telreria.RESTData.SimpleReturn());
            }
            /// <summary>
            /// Sends DELETE for one technician password by id and returns the server's
            /// SimpleReturn.
            /// </summary>
            public Telreria.RESTData.SimpleReturn DeleteTechPassword(int TechPasswordId)
            {
                String responseString = centralHost.Delete("/tech/techpassword/" + TechPasswordId.ToString());
                return centralHost.Deserialize(responseString, new Telreria.RESTData.SimpleReturn());
            }



            public List<Telreria.RESTData.ClientPassword> GetClientPasswordList()
            {
                String responseString = centralHost.Get("/tech/clientpassword");
                return centralHost.Deserialize(responseString, new List<Telreria.RESTData.ClientPassword>());
            }
            /// <summary>
            /// Same PUT shape as PostTechPassword, but sent to /tech/clientpassword/{id}. The body
            /// reuses the TechPassword type, with ClientPasswordId placed in its TechPasswordId
            /// field.
            /// </summary>
            public Telreria.RESTData.SimpleReturn PostClientPassword(int ClientPasswordId, String Name, String Description, String Site, String EncryptedUserName, String EncryptedPassword)
            {
                HttpContent content = new StringContent(JsonConvert.SerializeObject(new Telreria.RESTData.TechPassword() { TechPasswordId = ClientPasswordId, Name = Name, Site = Site, Description = Description, EncryptedPassword = EncryptedPassword, EncryptedUserName = EncryptedUserName }), System.Text.Encoding.UTF8, "application/json");
                String responseString = centralHost.Put("/tech/clientpassword/" + ClientPasswordId.ToString(), content);
                return centralHost.Deserialize(responseString, new Telreria.RESTData.SimpleReturn());
            }
            public Telreria.RESTData.SimpleReturn DeleteClientPassword(int ClientPasswordId)
            {
                String responseString = centralHost.Delete("/tech/clientpassword/" + ClientPasswordId.ToString());
                return centralHost.Deserialize(responseString, new Telreria.RESTData.SimpleReturn());
            }

        }
    }
}
