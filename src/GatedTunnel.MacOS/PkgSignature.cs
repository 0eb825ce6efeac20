using System.Text.RegularExpressions;

namespace GatedTunnel.MacOS;

/// <summary>
/// Reads the signer identity out of <c>pkgutil --check-signature</c> output.
///
/// Two keys are extracted:
///
///   anchor   - SHA-256 of the root certificate the signature chains to, i.e.
///              the last fingerprint listed in the chain.
///   team     - The Team ID in the leaf cert's CN parentheses, e.g.
///              "Developer ID Installer: Example Corp (ABCDE12345)"
///              parses to ABCDE12345. Absent for certificates without one.
///
/// This type only parses; the caller supplies the captured text.
/// </summary>
public static class PkgSignature {
    /// <summary>
    /// Result of parsing a signature report. <c>Signed</c> is true when the
    /// package carried a signature at all, <c>Trusted</c> when that signature
    /// chained and validated. <c>AnchorSha256</c> and <c>TeamId</c> are null
    /// when absent.
    /// </summary>
    public readonly record struct Result(
        bool Signed,
        bool Trusted,
        string? AnchorSha256,
        string? TeamId) {
        /// <summary>The Team ID when present, otherwise the anchor fingerprint.</summary>
        public string? Identity => TeamId ?? AnchorSha256;
    }

    static readonly Regex StatusLine = new(
        @"^\s*Status:\s*(?<status>.+?)\s*$", RegexOptions.Multiline);
    static readonly Regex CertLine = new(
        @"^\s*1\.\s*(?<name>.+?)\s*$", RegexOptions.Multiline);
    static readonly Regex TeamInName = new(
        @"\(([A-Z0-9]{10})\)\s*$");
    static readonly Regex Sha256Header = new(
        @"SHA256 Fingerprint:[ \t]*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
    static readonly Regex HexLine = new(@"^(?:[0-9A-Fa-f]{2}\s*)+$");

    public static Result Parse(string output) {
        // Normalising to "\n" lets the header pattern's "[ \t]*$" match on CRLF output and lets
        // the fingerprint lines be split on '\n' alone.
        output = output.ReplaceLineEndings("\n");

        // Lower-casing makes the keyword checks below case-insensitive. A report with no Status
        // line gives "", which counts as unsigned.
        var status = StatusLine.Match(output)
            is { Success: true } s ? s.Groups["status"].Value.ToLowerInvariant() : "";

        if (status.Length == 0 || status.Contains("no signature"))
            return new Result(false, false, null, null);

        // Any other status leaves Signed false, but the team and anchor are still read.
        var signed = status.StartsWith("signed by", StringComparison.Ordinal);
        var trusted = signed
            && !status.Contains("untrusted")
            && !status.Contains("invalid")
            && !status.Contains("expired")
            && !status.Contains("revoked");

        string? team = null;
        // The first line numbered "1." is taken as the leaf. The Team ID is its trailing
        // parenthesised ten-character group.
        if (CertLine.Match(output) is { Success: true } leaf
            && TeamInName.Match(leaf.Groups["name"].Value) is { Success: true } t)
            team = t.Groups[1].Value;

        // A signature block lists the whole chain, each with a
        // "SHA256 Fingerprint:" line - leaf, intermediate, anchor. What we want is
        // the anchor's, which is the LAST such line. Taking the first would read the
        // leaf instead of the anchor.
        string? anchor = null;
        // Every header is walked so that the last one wins.
        var fingerprint = Match.Empty;
        for (var m = Sha256Header.Match(output); m.Success; m = m.NextMatch())
            fingerprint = m;

        if (fingerprint.Success) {
            // Fingerprint bytes span wrapped lines; join them and validate.
            var hex = new System.Text.StringBuilder();
            // The header's own line ends at the match, so the first piece here is always empty.
            foreach (var line in output[(fingerprint.Index + fingerprint.Length)..].Split('\n')) {
                var trimmed = line.Trim();
                // Blank lines are skipped only before any hex has been read. After that a blank
                // line ends the run at the next check.
                if (trimmed.Length == 0 && hex.Length == 0) continue;
                if (!HexLine.IsMatch(trimmed)) break;
                hex.Append(Regex.Replace(trimmed, @"\s+", ""));
                // 32 bytes make 64 hex characters. A run that overshoots, such as 33 bytes giving
                // 66 characters, fails the exact check below.
                if (hex.Length >= 64) break;
            }

            // Anything other than exactly 64 characters leaves the anchor null.
            if (hex.Length == 64)
                anchor = hex.ToString().ToLowerInvariant();
        }

        return new Result(signed, trusted, anchor, team);
    }
}
