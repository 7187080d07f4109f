// Stand-in for the Plugin.Fingerprint package (biometric sign-in), which no registry here serves.
// It holds only the members the mobile client calls. A device without the plug-in's platform
// part has no biometrics: it reports none available, so sign-in goes on as the client allows.
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint.Abstractions
{
    public enum FingerprintAvailability
    {
        Available,
        NoSensor
    }

    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }

        public string Title { get; }
        public string Reason { get; }
    }

    public class FingerprintAuthenticationResult
    {
        public bool Authenticated { get; init; }
    }

    public interface IFingerprint
    {
        Task<FingerprintAvailability> GetAvailabilityAsync();
        Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration config);
    }
}

namespace Plugin.Fingerprint
{
    public static class CrossFingerprint
    {
        public static IFingerprint Current { get; set; } = new NoSensor();

        /// <summary>
        /// A device without a sensor: nothing is available and nothing can be authenticated.
        /// </summary>
        private class NoSensor : IFingerprint
        {
            public Task<FingerprintAvailability> GetAvailabilityAsync() => Task.FromResult(FingerprintAvailability.NoSensor);

            public Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration config) =>
                Task.FromResult(new FingerprintAuthenticationResult { Authenticated = false });
        }
    }
}
