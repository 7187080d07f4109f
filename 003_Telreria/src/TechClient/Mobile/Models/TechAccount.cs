/*
 * Holds one tech password entry decrypted by TechAccountDataStore. TechAccountId is the string
 * form of TechPasswordId and is the key used for lookup and for detail-page navigation.
 */
using Telreria;
using System;
using Xamarin.Forms;

namespace TechClient.Mobile.Models
{
    public class TechAccount
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string SecondFactor { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Site { get; set; }        
        public DateTime LastChanged { get; set; }
        public string TechAccountId { get; set; }
        public int TechPasswordId { get; set; }
    }
}
