/*
 * Declares a two-field unsigned struct laid out like Win32's LASTINPUTINFO.
 */
using System.Windows;

namespace Telreria.TechClient
{
    internal struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }


}
