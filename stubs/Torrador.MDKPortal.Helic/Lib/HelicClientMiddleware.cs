// Stand-in for Torrador.MDKPortal.Helic: the API versions the Helic client speaks.
namespace Torrador.MDKPortal.Helic.Lib;

/// <summary>The request pipeline of the Helic client; here only its API versions.</summary>
public static class HelicClientMiddleware
{
    /// <summary>The portal API version that the client asks for.</summary>
    public enum HelicVersion
    {
        V1,
        V2
    }
}
