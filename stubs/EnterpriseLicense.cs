// STAND-IN: the maker's Enterprise licence check, which cannot be had here.
// It always refuses: no key, setting, file or date passes it, so the program stops at its licence message
// and every other job is tried and tested behind the check.

namespace EvbeVan.CommandLine
{
    public static partial class CommandLineUtility
    {
        /// <summary>
        /// Whether this machine holds a valid Enterprise licence; the stand-in never finds one.
        /// </summary>
        public static bool HasValidEnterpriseLicense()
        {
            return false;
        }
    }
}
