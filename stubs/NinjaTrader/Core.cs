// Stand-in for the NinjaTrader 8 platform: its global settings.
using System;
using System.IO;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        /// <summary>
        /// Set by the host; by default the user's Documents/NinjaTrader 8 folder.
        /// </summary>
        public static string UserDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");

        /// <summary>
        /// Good-till date of an order that never expires.
        /// </summary>
        public static readonly DateTime MaxDate = DateTime.MaxValue;
    }
}
