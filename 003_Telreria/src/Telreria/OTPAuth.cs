/*
 * Turns either an otpauth URI or a bare secret into a one-time password generator and computes its
 * codes. The constructor parses the input once into an OTPValues record. Init then builds an
 * OtpNet Totp or Hotp from that record on first use and caches it, and both ComputeCode and
 * RemainingSeconds go through Init. TryCreateAuth returns null instead of throwing when parsing,
 * decoding or computing a code fails, and ValidateOTPUri just checks its result.
 */
using OtpNet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telreria
{
    public class OTPAuth
    {
        public static string OTPHeader = "otpauth://";
        public enum OTPType
        {
            TOTP, HOTP
        }
        public enum OTPAlg
        {
            SHA1, SHA256, SHA512
        }

        /// <summary>
        /// Parsed settings; ParseOTPURI sets Period only for TOTP and Counter only for HOTP, so the
        /// other stays 0.
        /// </summary>
        public struct OTPValues
        {
            public OTPType Type;
            public string Label;
            public string Secret;
            public OTPAlg Algorithm;
            public int Digits;
            public int Counter;
            public int Period;
            public string Issuer;

        }
        private const int DefaultDigits = 6;
        private const OTPAlg DefaultAlg = OTPAlg.SHA1;
        private const int DefaultPeriod = 30;
        /// <summary>
        /// OTPSrc is set once in the constructor. The generators stay null until Init, and only the
        /// one matching OTPSrc.Type is ever built.
        /// </summary>
        OTPValues OTPSrc;
        Totp Totp;
        Hotp Hotp;

        /// <summary>
        /// The header check is case-sensitive. Any other text is taken as a TOTP secret with 6
        /// digits, SHA1 and a 30 second period, leaving Label and Issuer null. The secret is not
        /// decoded here, so a bad one only fails later in Init.
        /// </summary>
        public OTPAuth(string uri)
        {
            if (uri.StartsWith(OTPHeader))
            {
                OTPSrc = ParseOTPURI(uri);
            }
            else
            {
                OTPSrc = new OTPValues()
                {
                    Type = OTPType.TOTP,
                    Secret = uri,
                    Algorithm = DefaultAlg,
                    Digits = DefaultDigits,
                    Period = DefaultPeriod
                };
            }

        }
        /// <summary>
        /// Null when the text is neither an otpauth URI nor a secret that gives a code.
        /// </summary>
        public static OTPAuth? TryCreateAuth(string? uriOrSecret)
        {
            if (string.IsNullOrWhiteSpace(uriOrSecret))
            {
                return null;
            }
            try
            {
                // Trimming keeps surrounding whitespace from defeating the header check or
                // entering the secret, and computing a code forces Init so a secret that does not
                // decode is caught here.
                var auth = new OTPAuth(uriOrSecret.Trim());
                auth.ComputeCode();
                return auth;
            }
            catch (Exception)
            {
                return null;
            }
        }
        public static bool ValidateOTPUri(string? uriOrSecret)
        {
            return TryCreateAuth(uriOrSecret) != null;
        }
        public bool IsTOTP
        {
            get { return OTPSrc.Type == OTPType.TOTP; }
        }
        /// <summary>
        /// Seconds until the current TOTP code changes; 0 for HOTP.
        /// </summary>
        public int RemainingSeconds
        {
            get
            {
                Init();
                // Init runs even for HOTP, so a bad secret throws here too.
                return IsTOTP ? Totp.RemainingSeconds() : 0;
            }
        }
        public static OTPValues ParseOTPURI(string uri)
        {
            string sUri = uri.Remove(0, OTPHeader.Length);

            OTPValues ret = new OTPValues();

            string[] uriType = sUri.Split('/');

            // A type segment starting with neither prefix leaves Type at its default, TOTP.
            if (uriType[0].ToLower().StartsWith("totp"))
            {
                ret.Type = OTPType.TOTP;
            }
            else if (uriType[0].ToLower().StartsWith("hotp"))
            {
                ret.Type = OTPType.HOTP;
            }

            // Only uriType[1] is read, and tother[1] throws when there is no '?' in it.
            var tother = uriType[1].Split('?');
            var label = tother[0];

            // Keys are matched in lower case; values keep their case. A pair without '='
            // throws on s[1], and a repeated key makes ToDictionary throw.
            var parsed_query = tother[1].Split('&').Select(str => str.Split('=')).ToDictionary(s => s[0].ToLower(), s => s[1]);

            if (!parsed_query.ContainsKey("secret"))
            {
                throw new Exception("OTP URI must have a secret.");
            }
            ret.Secret = parsed_query["secret"];

            if (parsed_query.ContainsKey("issuer"))
            {
                ret.Issuer = parsed_query["issuer"];
            }

            ret.Label = label;

            if (parsed_query.ContainsKey("algorithm"))
            {
                // Unknown algorithm names fall back to SHA1 rather than failing.
                switch (parsed_query["algorithm"].ToLower())
                {
                    case "sha1":
                        ret.Algorithm = OTPAlg.SHA1;
                        break;
                    case "sha256":
                        ret.Algorithm = OTPAlg.SHA256;
                        break;
                    case "sha512":
                        ret.Algorithm = OTPAlg.SHA512;
                        break;
                    default:
                        ret.Algorithm = OTPAlg.SHA1;
                        break;
                }
            }
            else
            {
                ret.Algorithm = OTPAlg.SHA1;
            }


            if (parsed_query.ContainsKey("digits"))
            {
                // Matching is on exact strings, so "08" or "10" gives the default 6 digits.
                switch (parsed_query["digits"])
                {
                    case "6":
                        ret.Digits = 6;
                        break;
                    case "7":
                        ret.Digits = 7;
                        break;
                    case "8":
                        ret.Digits = 8;
                        break;
                    default:
                       ret.Digits = DefaultDigits;
                        break;
                }
            }
            else
            {
                ret.Digits = DefaultDigits;
            }

            if (ret.Type == OTPType.TOTP)
            {
                // A missing or non-numeric period gives 30; any parsed number, including 0 or a
                // negative one, is kept as it is.
                if (parsed_query.ContainsKey("period") && int.TryParse(parsed_query["period"], out int period))
                {
                    ret.Period = period;
                }
                else
                {
                    ret.Period = DefaultPeriod;
                }
            }

            //hotp
            if (ret.Type == OTPType.HOTP)
            {
                // Counter is never advanced by this class, so repeated ComputeCode calls on one
                // HOTP instance return the same code.
                if (parsed_query.ContainsKey("counter") && int.TryParse(parsed_query["counter"], out int counter))
                {
                    ret.Counter = counter;
                }
                else
                {
                    ret.Counter = 0;
                }
            }
            return ret;
        }
        OtpHashMode GetOTPHashMode()
        {
            switch (OTPSrc.Algorithm)
            {
                case OTPAlg.SHA1:
                    return OtpHashMode.Sha1;
                case OTPAlg.SHA256:
                    return OtpHashMode.Sha256;
                case OTPAlg.SHA512:
                    return OtpHashMode.Sha512;
            }
            // Reached only for an OTPAlg value outside its three names.
            throw new Exception("Invalid Algorithm.");
        }

        /// <summary>
        /// Builds at most one generator per instance, and an exception from decoding the secret
        /// propagates to the caller. The final throw is reachable only for a Type outside the enum.
        /// </summary>
        void Init()
        {
            if (OTPSrc.Type == OTPType.TOTP && Totp != null)
            {
                return;
            }
            else if (OTPSrc.Type == OTPType.HOTP && Hotp != null)
            {
                return;
            }

            if (OTPSrc.Type == OTPType.TOTP && Totp is null)
            {
                Totp = new Totp(Telreria.Base32.ToBytes(OTPSrc.Secret), OTPSrc.Period, GetOTPHashMode(), OTPSrc.Digits, null);
                return;
            }
            else if (OTPSrc.Type == OTPType.HOTP && Hotp is null)
            {
                Hotp = new Hotp(Telreria.Base32.ToBytes(OTPSrc.Secret), GetOTPHashMode(), OTPSrc.Digits);
                return;
            }
            throw new Exception("Invalid OTP Type or Type not initialized.");
        }
        /// <summary>
        /// A TOTP code depends on the current time, while an HOTP code depends only on the stored
        /// Counter.
        /// </summary>
        public string ComputeCode()
        {
            Init();
            if (OTPSrc.Type == OTPType.TOTP)
            {
                return Totp.ComputeTotp();
            }
            else if (OTPSrc.Type == OTPType.HOTP)
            {
                return Hotp.ComputeHOTP(OTPSrc.Counter);
            }
            throw new Exception("Invalid OTP Type or Type not initialized.");
        }

    }
}
