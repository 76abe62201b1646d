/*
 * Gives two base addresses, each read from its environment variable on every access, else from a
 * built-in default.
 */
using System;

namespace Dalrotia.VPN.Core
{
    public static class VpnSettings
    {
        public static string OeApiUrl => Environment.GetEnvironmentVariable("DALROTIA_OE_API_URL") ?? "https://api.oe.example/";

        public static string AccountsUrl => Environment.GetEnvironmentVariable("DALROTIA_ACCOUNTS_URL") ?? "https://accounts.example/";
    }
}
