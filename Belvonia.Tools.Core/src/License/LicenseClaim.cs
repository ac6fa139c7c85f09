/*
 * What a checked product key says: who it was issued to, when it was signed, when it runs out,
 * how long its term is, and whether it is a Ready key whose term starts at activation.
 */
namespace Belvonia.Tools.Core.License;

/// <summary>The signed content of a product key, as LicenseEngine.Read hands it out.</summary>
public sealed record LicenseClaim(
    string Holder,
    DateTimeOffset Issued,
    DateTimeOffset Expires,
    int TermDays,
    bool Ready);

/// <summary>
/// The answer of LicenseEngine.Read: a Claim when the key checks out, otherwise a null Claim and
/// the Error text to show.
/// </summary>
public sealed record LicenseRead(LicenseClaim? Claim, string? Error);
