/*
 * Carries a refresh token and an event location to AuthReceived handlers.
 */
namespace Velderix
{
    public class AuthReceivedArgs
    {
        public string RefreshToken { get; set; }

        public string EventLocation { get; set; }
    }
}
