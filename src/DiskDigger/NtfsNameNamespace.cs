/*
 * Four namespace codes, zero to three; Win32Dos equals Win32 | DOS.
 */
namespace DiskDigger
{
    public enum NtfsNameNamespace
    {
        POSIX = 0,
        Win32 = 1,
        DOS = 2,
        Win32Dos = 3,
    }
}
