namespace Ralrivo.ViewModels;

/// <summary>
/// The link that starts a Lightroom plan checkout, from a launch argument or protocol activation:
/// <c>ralrivo://checkout?plan=&lt;plan&gt;</c>.
/// </summary>
public static class LightroomCheckoutLink
{
    private const string Scheme = "ralrivo";

    /// <summary>
    /// Only a ralrivo://checkout link with a plan of 1–64 letters, digits, '-' or '_' counts;
    /// anything else (other arguments, other links) gives false.
    /// </summary>
    public static bool TryGetPlan(string? value, out string plan)
    {
        plan = string.Empty;
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, "checkout", StringComparison.OrdinalIgnoreCase))
            return false;

        foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = part.IndexOf('=');
            if (separator <= 0 || !string.Equals(part[..separator], "plan", StringComparison.OrdinalIgnoreCase))
                continue;

            var candidate = Uri.UnescapeDataString(part[(separator + 1)..]);
            if (candidate.Length is > 0 and <= 64 && candidate.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_'))
            {
                plan = candidate;
                return true;
            }
        }

        return false;
    }
}
