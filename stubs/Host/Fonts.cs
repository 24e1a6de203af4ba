// Host stand-in for the MAUI platform: the named font sizes (FontSize="Medium" in XAML), which each
// platform registers as its IFontNamedSizeService dependency. The sizes are the Windows ones.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace Host;

#pragma warning disable CS0612, CS0618 // NamedSize is obsolete, and still what XAML's named sizes use
internal sealed class HostFontNamedSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 15.667,
        NamedSize.Small => 18.667,
        NamedSize.Medium => 22.667,
        NamedSize.Large => 32,
        NamedSize.Body => 14,
        NamedSize.Caption => 12,
        NamedSize.Header => 46,
        NamedSize.Subtitle => 20,
        NamedSize.Title => 24,
        _ => 14
    };
}
