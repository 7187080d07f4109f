/*
 * Builds a character pool once from the criteria flags and draws each password character uniformly
 * from it with the cryptographic random generator. The three-argument constructor and
 * SuggestRandomPassword both pass through the criteria constructor.
 */
using System.Security.Cryptography;

namespace Telreria
{
    /// <summary>
    /// Random passwords from the character groups a criteria turns on.
    /// </summary>
    public class PasswordGenerator
    {
        /// <summary>
        /// The upper-case, lower-case and digit sets leave out I, O, l, 0 and 1, which appear only
        /// in SimilarCharacters, so the pool holds no duplicates and no character is weighted
        /// double.
        /// </summary>
        private const string UpperCase = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        private const string LowerCase = "abcdefghijkmnopqrstuvwxyz";
        private const string Numbers = "23456789";
        private const string SimilarCharacters = "IOl01";
        private const string Symbols = "!#$%&*+=?@^_~";
        private const string Dashes = "-";

        public int Length { get; }
        public string AllPossibleCharacters { get; }

        public PasswordGenerator(RESTData.PasswordCriteria criteria)
        {
            Length = criteria.Length;
            // Group order affects only the order of the pool; with every flag off the pool is
            // empty.
            AllPossibleCharacters = (criteria.IncludeUpperCase ? UpperCase : "")
                + (criteria.IncludeLowerCase ? LowerCase : "")
                + (criteria.IncludeNumbers ? Numbers : "")
                + (criteria.IncludeSimilarCharacters ? SimilarCharacters : "")
                + (criteria.IncludeSymbols ? Symbols : "")
                + (criteria.IncludeDashes ? Dashes : "");
        }

        /// <summary>
        /// Letters and digits always; similar-looking characters and symbols on request.
        /// </summary>
        public PasswordGenerator(int length, bool includeSimilarCharacters, bool includeSymbols)
            : this(new RESTData.PasswordCriteria
            {
                Length = length,
                IncludeUpperCase = true,
                IncludeLowerCase = true,
                IncludeNumbers = true,
                IncludeSimilarCharacters = includeSimilarCharacters,
                IncludeSymbols = includeSymbols
            })
        {
        }

        public string CreatePassword()
        {
            return RandomNumberGenerator.GetString(AllPossibleCharacters, Length);
        }

        public static string SuggestRandomPassword(int length)
        {
            // Upper case, lower case, digits and symbols give a 70-character pool: 24 + 25 + 8 +
            // 13.
            return new PasswordGenerator(length, false, true).CreatePassword();
        }
    }
}
