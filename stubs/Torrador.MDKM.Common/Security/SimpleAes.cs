// Stand-in for Torrador.MDKM.Common's SimpleAes: AES-256-CBC with this stand-in's own key and IV, Base64 text.
using System.Security.Cryptography;
using System.Text;

namespace Torrador.MDKM.Common.Security.Encryption;

public static class SimpleAes
{
    private static readonly byte[] Key = Convert.FromHexString("5374616E642D696E206B6579206F6E6C792C206E6F7420746865207265616C21");
    private static readonly byte[] Iv = Convert.FromHexString("5374616E642D696E2069762031323334");

    public static string Decrypt(string encrypted)
    {
        if (string.IsNullOrEmpty(encrypted))
        {
            return string.Empty;
        }

        using var aes = Aes.Create();
        aes.Key = Key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(encrypted), Iv));
    }
}
