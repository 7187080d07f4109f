namespace Telreria
{
    public static class Base32
    {
        /// <summary>
        /// Decodes a Base32 secret in either case, ignoring spaces and padding.
        /// </summary>
        public static byte[] ToBytes(string input)
        {
            return OtpNet.Base32Encoding.ToBytes(input.Replace(" ", "").TrimEnd('=').ToUpperInvariant());
        }
    }
}
