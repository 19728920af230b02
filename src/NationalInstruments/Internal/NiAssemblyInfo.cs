using System;

namespace NationalInstruments.Internal
{
	internal static class NiAssemblyInfo
	{
        public static bool IsBetaExpired()
        {
            DateTime current = DateTime.Now;
            return current >= ExpireDate || current < StartDate;
        }

        public const string Version = "11.5.0.49153";
        internal static readonly DateTime ExpireDate = new DateTime(2012, 1, 15);
        internal static readonly DateTime StartDate = new DateTime(2011, 11, 15);
	}
}
