/*
 * Source-generated, case-insensitive, culture-invariant regexes that find mentions of USB,
 * SD-family, CompactFlash-family or virtual-disk storage in text.
 */
using System.Text.RegularExpressions;

namespace Ralrivo.Services;

public static partial class RegexPatterns
{
    [GeneratedRegex(@"\busb\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex UsbRegex();

    /// <summary>
    /// Here \s* accepts both "micro sd" and "microSD", and word boundaries stop "sd" matching
    /// inside words such as "usd".
    /// </summary>
    [GeneratedRegex(@"micro\s*sd|secure\s*digital|\bsd(?:hc|xc|uc)?\b|\bmmc\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex SecureDigitalRegex();

    [GeneratedRegex(@"compact\s*flash|\bcf(?:ast|express)?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex CompactFlashRegex();

    /// <summary>
    /// This pattern has no word boundaries, so these phrases also match inside longer words.
    /// </summary>
    [GeneratedRegex(@"disk\s*image|virtual\s*(?:disk|interface|device)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex VirtualDiskRegex();
}
