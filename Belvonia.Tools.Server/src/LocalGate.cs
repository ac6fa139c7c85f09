/*
 * Gives each instance a token of 32 random bytes written as 64 hex characters. A request is
 * accepted only when its X-Belvonia-Gate header matches that token exactly.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;

namespace Belvonia.Tools.Server;

// Accepts a request only when it carries the random token this instance holds.
public sealed class LocalGate
{
    public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public bool Accepts(HttpRequest request)
    {
        if (!request.Headers.TryGetValue("X-Belvonia-Gate", out var given)) return false;
        return Same(Token, given.ToString());
    }

    // Compares in constant time so the token cannot be guessed a character at a time.
    public static bool Same(string expected, string given)
    {
        // A length mismatch returns early, since FixedTimeEquals is constant-time only for inputs
        // of equal length.
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(given) || given.Length != expected.Length) return false;
        return CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(expected), System.Text.Encoding.UTF8.GetBytes(given));
    }
}
