// Stand-in for the product library's edition lookup, which can't be had here. It reads the string
// value Edition of HKLM\SOFTWARE\RennoLix\{product} and throws where there is none.
using System;
using Microsoft.Win32;

namespace RennoLix.RTX64.Utility
{
    public static class Utility
    {
        public enum RTX64_Edition
        {
            Retail,
            Evaluation
        }

        public static RTX64_Edition CheckEdition(string product)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\RennoLix\" + product))
            {
                return (RTX64_Edition)Enum.Parse(typeof(RTX64_Edition), (string)key.GetValue("Edition"));
            }
        }
    }
}
