/*
 * Declares interop bindings to the CUPS printing library, with sequential struct layouts that
 * mirror its destination and option records. cupsGetDests allocates an array of destinations, and
 * the caller must release it with cupsFreeDests. Print calls take a count plus an option array,
 * which cupsAddOption builds up step by step. Error text is read from cupsLastErrorString and
 * copied into a managed string.
 */
using System;
using System.Runtime.InteropServices;

namespace Eureka.Platforms.MacCatalyst;

internal static partial class CupsNative
{
    private const string libcups = "libcups";

    /// <summary>
    /// Sequential layout keeps the fields in the same order as the native record, so that
    /// PtrToStructure can read each array element in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct cups_option_t
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string? name;

        [MarshalAs(UnmanagedType.LPStr)]
        public string? value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct cups_dest_t
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string? name;

        [MarshalAs(UnmanagedType.LPStr)]
        public string? instance;

        public uint is_default;

        public int num_options;

        /// <summary>
        /// Callers read this array themselves, stepping by the size of cups_option_t for
        /// num_options entries.
        /// </summary>
        public IntPtr options; // cups_option_t* but as IntPtr for safety
    }

    /// <summary>
    /// Returns the destination count and writes the native array address to dests.
    /// </summary>
    [LibraryImport(libcups, EntryPoint = "cupsGetDests")]
    public static partial int CupsGetDests(out nint dests);

    [LibraryImport(libcups, EntryPoint = "cupsFreeDests")]
    public static partial void CupsFreeDests(
        int num_dests,
        nint dests
    );

    [LibraryImport(libcups, EntryPoint = "cupsPrintFile", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int CupsPrintFile(
        string printerName,
        string fileName,
        string jobTitle,
        int numOptions,
        nint options
    );

    /// <summary>
    /// Returns the new option count and may replace the array pointer through ref, so callers must
    /// keep both the returned count and the updated pointer.
    /// </summary>
    [LibraryImport(libcups, EntryPoint = "cupsAddOption", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int CupsAddOption(
        string name,
        string value,
        int numOptions,
        ref nint options
    );

    [DllImport("cups", EntryPoint = "cupsLastError")]
    public static extern int CupsLastError();

    [DllImport("cups", EntryPoint = "cupsLastErrorString", CharSet = CharSet.Ansi)]
    private static extern IntPtr cupsLastErrorStringInternal();
    /// <summary>
    /// A null native pointer, or a failed conversion, gives an empty string instead of null.
    /// </summary>
    public static string CupsLastErrorString()
    {
      IntPtr ptr = cupsLastErrorStringInternal();
      if (ptr != IntPtr.Zero)
          return Marshal.PtrToStringAnsi(ptr) ?? "";
      return "";
    }
}
