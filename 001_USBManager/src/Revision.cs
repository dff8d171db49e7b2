/*
 * Build revision number, used by GetVersion as the third part of the version string.
 */
namespace USBManager
{
    public static class Revision
    {
        public const int REV = 6130;
        public const string REVSTR = "6130";
	}
}
