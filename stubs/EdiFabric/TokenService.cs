// Stand-in for EdiFabric's licence token service, which hands out the token the EDIFACT library needs.
// It always refuses: no key, setting or caller can make it hand out a token.
namespace EdiFabric;

public static class TokenService
{
    /// <summary>Asks for a licence token; the request is always refused.</summary>
    public static Task<string> GetTokenAsync() =>
        Task.FromException<string>(new UnauthorizedAccessException("The EDIFACT licence token service refused the request."));
}
