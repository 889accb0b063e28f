/*
 * Turns the clock and the licensing server's status codes into what the licence code stores and
 * shows: the current UTC time as whole minutes since 1970, and one sentence for each status.
 */
using System;

namespace LicenseValidator
{
    public static class Utilities
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // The current time in whole minutes, the unit the stored expire and grace times use
        public static long GetNowAsMinutes()
        {
            // The cast truncates, so a time 2.9 minutes past the epoch gives 2.
            return (long)(DateTime.UtcNow - Epoch).TotalMinutes;
        }

        public static string GetIsActiveStatString(IsActiveStatCodes statCode)
        {
            switch (statCode)
            {
                case IsActiveStatCodes.statAllGood:
                    return "The serial number is active.";
                case IsActiveStatCodes.statNotFound:
                    return "The serial number was not found or is not active.";
                case IsActiveStatCodes.statCommFailed:
                    return "The licensing server could not be reached.";
                default:
                    // An enum variable can hold any int, so a status outside the three named ones
                    // ends up here with its number shown.
                    return String.Format("The licensing server returned an unknown status ({0}).", (int)statCode);
            }
        }
    }
}
