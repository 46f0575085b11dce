/*
 * Keeps a no-op negotiation interface. Logging does nothing, HandleNegotiationFailure always
 * returns false, and GetNegotiationMode returns a fixed explanatory string.
 */
namespace App.Licensing
{
    using System;

    public static class NativeNegotiationShim
    {
        public static void LogNegotiation(string message)
        {
        }

        public static bool HandleNegotiationFailure(Exception exception, string context)
        {
            return false;
        }

        public static bool HandleNegotiationFailure(Exception exception)
        {
            return false;
        }

        public static string GetNegotiationMode()
        {
            return "n/a (.NET Core negotiates natively)";
        }
    }
}
