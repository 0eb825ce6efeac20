using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GatedTunnel.Agent;

// Client-side identity gating. A candidate signer identity is accepted when it
// matches this host's own signer identity, or when it matches any identity in
// the successor list (the forward-rotation path). The list is empty by default.
// Identities are compared case-insensitively.
public static class SignerPolicy
{
    /// <summary>Extra signer identities accepted for forward-rotation. Empty by
    /// default.</summary>
    public static readonly IReadOnlyList<string> Successors = Array.Empty<string>();

    /// <summary>True when <paramref name="candidate"/> is acceptable given this host's
    /// own identity (<paramref name="own"/>) and its successor-signer list.</summary>
    public static bool Accepts(
        string own, string? candidate, IReadOnlyList<string>? successors = null)
    {
        if (candidate is null)
            return false;
        // A null own identity never equals a non-null candidate, so only the successor list can
        // accept it then.
        if (Same(own, candidate))
            return true;
        // An explicit list replaces the default list instead of adding to it.
        foreach (string h in successors ?? Successors)
            if (Same(h, candidate))
                return true;
        return false;
    }

    /// <summary>The lowercase hex SHA-256 of the certificate's SubjectPublicKeyInfo: a renewed
    /// certificate on the same key keeps its identity, a new key needs a successor entry.</summary>
    public static string IdentityFromCertificate(X509Certificate2 certificate)
        => Convert.ToHexString(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant();

    private static bool Same(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
