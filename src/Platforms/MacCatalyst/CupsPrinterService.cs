/*
 * Lists the CUPS destinations as PrinterInfo records. It walks the native array returned by
 * CupsGetDests, copies each destination and its options into managed objects, and then frees the
 * native memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Eureka.Models;

namespace Eureka.Platforms.MacCatalyst;

public static class CupsPrinterService
{
    public static List<PrinterInfo> GetPrinters()
    {
        var printers = new List<PrinterInfo>();
        int num_dests = CupsNative.CupsGetDests(out nint dests);
        // A count of zero or less returns the empty list and skips the free call.
        if (num_dests <= 0)
            return printers;

        // Element i starts at dests + i * size; for example, element 2 starts at an offset of 2 *
        // size bytes.
        int size = Marshal.SizeOf<CupsNative.cups_dest_t>();
        for (int i = 0; i < num_dests; i++)
        {
            var dest = Marshal.PtrToStructure<CupsNative.cups_dest_t>(IntPtr.Add(dests, i * size));
            string name = dest.name ?? "";
            string instance = dest.instance ?? "";
            bool isDefault = dest.is_default != 0;

            // Option names match case-insensitively, so a later duplicate name overwrites the
            // earlier value.
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int optionSize = Marshal.SizeOf(typeof(CupsNative.cups_option_t));
            for (int j = 0; j < dest.num_options; j++)
            {
                var option = Marshal.PtrToStructure<CupsNative.cups_option_t>(IntPtr.Add(dest.options, j * optionSize));
                // Options without a name are dropped, and a null value is stored as an empty
                // string.
                if (!string.IsNullOrEmpty(option.name))
                    options[option.name] = option.value ?? "";
            }

            printers.Add(new PrinterInfo
            {
                Name = name,
                Instance = instance,
                IsDefault = isDefault,
                Options = options
            });
        }
        // Freed only after the loop, once the strings have been copied into managed objects by
        // PtrToStructure.
        CupsNative.CupsFreeDests(num_dests, dests);

        return printers;
    }
}
