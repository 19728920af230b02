/*
 * Every instance returns the same static StringLibrary, created once for the class.
 */
namespace NationalInstruments.WIFCore
{
    public class LocalizedStrings
    {
        private static StringLibrary stringLibrary = new StringLibrary();
        public LocalizedStrings()
        {
        }
        public StringLibrary StringLibrary { get { return stringLibrary; } }
    }
}
