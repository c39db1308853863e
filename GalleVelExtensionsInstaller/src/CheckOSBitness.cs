using System;

namespace GalleVel.Extensions.Installer
{
    /// <summary>
    /// Tells whether the operating system is 64-bit, whatever the bitness of this process.
    /// </summary>
    internal static class CheckOSBitness
    {
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
