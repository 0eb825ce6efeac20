using System.Text.RegularExpressions;

namespace GatedTunnel.MacOS;

/// <summary>
/// Builds the signer requirement that gates a trusted path.
/// Pure string logic.
///
/// An identity is either a Team ID (ten upper-case letters or digits), which
/// becomes a clause on the leaf certificate's OU under Apple's generic anchor,
/// or a certificate SHA-256, which becomes a clause naming the anchor by its
/// SHA-1.
/// </summary>
public static class SignerRequirement {
    static readonly Regex TeamId = new(@"^[A-Z0-9]{10}$", RegexOptions.Compiled);
    static readonly Regex Sha256 = new(@"^[0-9a-fA-F]{64}$", RegexOptions.Compiled);
    static readonly Regex Sha1   = new(@"^[0-9a-fA-F]{40}$", RegexOptions.Compiled);

    /// <summary>
    /// Lower-case Team IDs are rejected.
    /// </summary>
    public static bool IsTeamId(string     identity) => TeamId.IsMatch(identity);
    public static bool IsSha256(string     identity) => Sha256.IsMatch(identity);
    public static bool IsSha1(string       hash)     => Sha1.IsMatch(hash);

    /// <summary>
    /// One requirement clause for an identity.
    ///
    /// A Team ID is matched against the leaf certificate's OU under Apple's
    /// generic anchor. A certificate SHA-256 needs the anchor's SHA-1, which
    /// the clause names directly. Any other identity is rejected.
    /// </summary>
    public static string Clause(string identity, string? anchorSha1 = null)
        => IsTeamId(identity)
            ? $"anchor apple generic and certificate leaf[subject.OU] = \"{identity}\""
            : IsSha256(identity)
                ? anchorSha1 != null && IsSha1(anchorSha1)
                    ? $"anchor = H\"{anchorSha1.ToLowerInvariant()}\""
                    : throw new ArgumentException(
                        "a certificate-hash identity needs the anchor's SHA-1 for the requirement",
                        nameof(anchorSha1))
                : throw new ArgumentException(
                    "not a Team ID or a certificate SHA-256: " + identity,
                    nameof(identity));

    /// <summary>
    /// The requirement for a package: its own clause OR'd with the clauses of
    /// its pinned successors. Successors must be Team IDs; duplicate clauses
    /// are added once.
    /// </summary>
    public static string For(string own, string ownAnchorSha1, IEnumerable<string> successors) {
        // The own clause comes first. When own is a Team ID, ownAnchorSha1 is ignored. When own is
        // a SHA-256, the SHA-1 must be valid, otherwise Clause throws.
        var clauses = new List<string> { Clause(own, ownAnchorSha1) };
        foreach (var successor in successors) {
            // This is checked before Clause so that a SHA-256 successor is refused here rather
            // than failing on the missing anchor SHA-1.
            if (!IsTeamId(successor))
                throw new ArgumentException("a successor must be a Team ID: " + successor, nameof(successors));
            var c = Clause(successor); // Team ID only - a cert-by-SHA successor is refused
            // A successor equal to its own Team ID produces an identical clause and is skipped.
            if (!clauses.Contains(c)) clauses.Add(c);
        }

        // With own "ABCDE12345" and one distinct successor, the result is two clauses joined as
        // "... or ...".
        return string.Join(" or ", clauses);
    }
}
