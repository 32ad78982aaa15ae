/*
 * Current time as whole seconds since the Unix epoch, with the fraction dropped by the int cast.
 */
namespace AlveVik
{
    using System;

    internal class TimeUtilities
    {
        public static int UnixTimeNow => (int) DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
    }
}
