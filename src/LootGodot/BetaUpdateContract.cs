/*
 * Validates beta release metadata read from JSON and orders release versions. Parse reads the
 * version, download URL and notes from a JsonElement. It checks the version against the
 * semantic-version pattern, the URL against a fixed HTTPS host list, and the notes against a
 * length cap, then returns a BetaRelease or null. Compare orders two versions that pass
 * ValidVersion, first by their numeric core fields and then by their prerelease identifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LootGodot;

public sealed record BetaRelease(string Version, string DownloadUrl, string ReleaseNotes, DateTimeOffset? PublishedAt);

public static class BetaReleaseContract {
    /// <summary>
    /// Groups 1-3 are major, minor and patch, none with a leading zero; group 4 is the
    /// dot-separated prerelease; group 5, the build metadata, is matched but never compared.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?$", RegexOptions.CultureInvariant);

    public static bool ValidVersion(string? value) {
        if (value is null || value.Length > 100) return false;
        Match match = VersionPattern.Match(value);
        if (!match.Success) return false;
        // Rejects numeric prerelease identifiers with a leading zero, so "1.0.0-01" fails while
        // "1.0.0-0" and "1.0.0-0a" pass; with no prerelease, the single empty part has length
        // below 2 and passes.
        return match.Groups[4].Value.Split('.').All(part => !part.All(char.IsAsciiDigit) || part.Length < 2 || part[0] != '0');
    }

    public static int Compare(string left, string right) {
        if (!ValidVersion(left) || !ValidVersion(right)) throw new ArgumentException("Invalid semantic version.");
        Match a = VersionPattern.Match(left), b = VersionPattern.Match(right);
        for (int i = 1; i <= 3; i++) {
            // BigInteger lets numeric fields of any length (the whole string is capped at 100
            // characters) compare without overflow.
            int step = BigInteger.Parse(a.Groups[i].Value).CompareTo(BigInteger.Parse(b.Groups[i].Value));
            if (step != 0) return step;
        }
        string pa = a.Groups[4].Value, pb = b.Groups[4].Value;
        // Build metadata never reaches this comparison, so "1.0.0+a" and "1.0.0+b" compare equal.
        if (pa == pb) return 0;
        // A version without a prerelease ranks above any prerelease of the same core, so 1.0.0 is
        // greater than 1.0.0-beta.
        if (pa.Length == 0) return 1;
        if (pb.Length == 0) return -1;
        string[] xa = pa.Split('.'), xb = pb.Split('.');
        for (int i = 0; i < Math.Min(xa.Length, xb.Length); i++) {
            bool na = xa[i].All(char.IsAsciiDigit), nb = xb[i].All(char.IsAsciiDigit);
            // Two numeric identifiers compare by value, a numeric identifier ranks below an
            // alphanumeric one, and two alphanumeric identifiers use ordinal order; for example
            // "beta.2" is less than "beta.11".
            int step = na && nb ? BigInteger.Parse(xa[i]).CompareTo(BigInteger.Parse(xb[i])) : na != nb ? (na ? -1 : 1) : StringComparer.Ordinal.Compare(xa[i], xb[i]);
            if (step != 0) return step;
        }
        // When every shared identifier is equal, the longer list ranks higher: "alpha" is less
        // than "alpha.1".
        return xa.Length.CompareTo(xb.Length);
    }

    public static bool TrustedDownload(string? value) {
        if (value is null || value.Length > 2048 || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)) return false;
        string[] hosts = ["updates.example", "www.updates.example", "releases.example", "www.releases.example", "mirror.example", "www.mirror.example"];
        // Requires HTTPS on its default port, with no user info and no fragment; IdnHost is the
        // ASCII form of the host and is matched case-insensitively against the list.
        return uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 && hosts.Contains(uri.IdnHost, StringComparer.OrdinalIgnoreCase);
    }

    public static BetaRelease? Parse(JsonElement data) {
        try {
            string version = data.GetProperty("version").GetString()!;
            string url = data.GetProperty("downloadUrl").GetString()!;
            string notes = data.GetProperty("releaseNotes").GetString()!;
            if (!ValidVersion(version) || !TrustedDownload(url) || notes is null || notes.Length > 16000) return null;
            // A missing or JSON-null publishedAt gives a release with no date, but any other value
            // that fails to parse rejects the whole release.
            if (!data.TryGetProperty("publishedAt", out JsonElement publishedElement) || publishedElement.ValueKind == JsonValueKind.Null) return new(version, url, notes, null);
            if (!publishedElement.TryGetDateTimeOffset(out DateTimeOffset published)) return null;
            return new(version, url, notes, published);
        } catch (Exception details) when (details is InvalidOperationException or KeyNotFoundException or FormatException) {
            return null;
        }
    }
}
