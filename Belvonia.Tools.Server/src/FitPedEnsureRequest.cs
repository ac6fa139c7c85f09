/*
 * Declares the request body carrying a game folder, gender and force flag.
 */
namespace Belvonia.Tools.Server
{
    public sealed record FitPedEnsureRequest(string GameFolder, string Gender, bool Force);
}
