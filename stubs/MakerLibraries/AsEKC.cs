// Stand-in for the maker's certificate password key library: the stand-in's own key, and a real
// TripleDES (ECB, PKCS7) decode of a Base64 value made with it.
using System;
using System.Security.Cryptography;
using System.Text;

namespace CertificateTool.AsEKC
{
    public static class AsEKManager
    {
        public static string getAsEK()
        {
            return "StandInCertPasswordKey24";
        }
    }

    public static class TdesConverter
    {
        public static string Decode(string key, string text)
        {
            using (var tdes = TripleDES.Create())
            {
                tdes.Key = Encoding.ASCII.GetBytes(key);
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;
                byte[] data = Convert.FromBase64String(text);
                using (var decryptor = tdes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
        }
    }
}
