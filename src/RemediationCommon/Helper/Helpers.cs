/*
 * Two small helpers: one turns hex text into bytes, the other keeps a time as a string value under
 * HKLM in the registry.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace RemediationCommon.Helper
{
    public static class StringHelper
    {
        /// <summary>
        /// Each pair of characters becomes one byte, so "0A1F" gives {10, 31}. A trailing odd
        /// character is dropped, and a non-hex pair throws FormatException.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }

    public static class RegistryHelper
    {
        const string KeyPath = @"SOFTWARE\WeldeVel\Endpoint Security\Remediation";
        const string LastStatisticsTime = "LastStatisticsTime";

        public static DateTime? GetLastStatisticsSendTime()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                string value = key == null ? null : key.GetValue(LastStatisticsTime) as string;
                // A missing key or a non-string value gives null. Writing with "O" and parsing
                // with RoundtripKind keep the time's kind, so a UTC time comes back as UTC.
                return value == null ? (DateTime?)null : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
        }

        public static void SetLastStatisticsTime(DateTime time)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue(LastStatisticsTime, time.ToString("O", CultureInfo.InvariantCulture));
            }
        }
    }
}
