namespace Telreria
{
    /// <summary>
    /// Links of the form techir://techclient?type=agent&amp;guid=... that open an item in the
    /// tech client.
    /// </summary>
    public static class TechClientURI
    {
        public const string Scheme = "techir://";
        public const string TechClientHost = "techclient";

        public static class URIGuidTypes
        {
            public const string Agent = "agent";
            public const string Vault = "vault";
        }

        public static bool IsTechIDManagerURI(string? uri)
        {
            return uri != null && uri.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsForTechClient(string? uri)
        {
            // Tests the text right after the scheme by prefix. IsTechIDManagerURI has already
            // ruled out null, which is why the ! operator is used.
            return IsTechIDManagerURI(uri) && uri!.Substring(Scheme.Length).StartsWith(TechClientHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The query of a whole link as lower-case names and unescaped values.
        /// </summary>
        public static Dictionary<string, string> ParseQueryFromWhole(string uri)
        {
            var result = new Dictionary<string, string>();
            // Everything after the first ? is the query, and a link with no ? yields an empty
            // dictionary.
            int start = uri.IndexOf('?');
            if (start < 0)
            {
                return result;
            }
            foreach (string pair in uri.Substring(start + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // A limit of 2 keeps any later = in the value, so "a=b=c" gives a → "b=c". A name
                // with no = gets empty text, and a repeated name keeps its last value.
                string[] parts = pair.Split('=', 2);
                result[Uri.UnescapeDataString(parts[0]).ToLower()] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
            return result;
        }

        public static string GenerateTCURI(string type, Guid guid)
        {
            return $"{Scheme}{TechClientHost}?type={Uri.EscapeDataString(type)}&guid={guid}";
        }
    }
}
