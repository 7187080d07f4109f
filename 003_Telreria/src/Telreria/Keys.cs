/*
 * Named option strings go through virtual get and set methods that subclasses can override; these
 * base versions store nothing.
 */
using System.Security.Cryptography;

namespace Telreria
{
    public class Keys
    {
        // stub
        public virtual string GetOptionString(string optionName)
        {
            return "";
        }
        public virtual void SetOptionString(string optionName, string optionValue, bool saveNow)
        {
            
        }
    }
}
