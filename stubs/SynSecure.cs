// Stand-in for the outside library SynSecure : symmetric encryption (AES) of a text, Base64 text out.
using System;
using System.Security.Cryptography;
using System.Text;

namespace SynSecure
{
    public static class Crypte
    {
        public static string CrypteChaine(string sTexte, string sCle, string sVecteur)
        {
            byte[] abTexte = Encoding.UTF8.GetBytes(sTexte);
            using (Aes oAes = CreerAes(sCle, sVecteur))
            using (ICryptoTransform oCrypteur = oAes.CreateEncryptor())
                return Convert.ToBase64String(oCrypteur.TransformFinalBlock(abTexte, 0, abTexte.Length));
        }

        public static string DeCrypteChaine(string sTexte, string sCle, string sVecteur)
        {
            byte[] abCrypte = Convert.FromBase64String(sTexte);
            using (Aes oAes = CreerAes(sCle, sVecteur))
            using (ICryptoTransform oDecrypteur = oAes.CreateDecryptor())
                return Encoding.UTF8.GetString(oDecrypteur.TransformFinalBlock(abCrypte, 0, abCrypte.Length));
        }

        /// <summary>
        /// AES-256 : key from the SHA-256 of the key text, vector from the MD5 of the vector text
        /// </summary>
        private static Aes CreerAes(string sCle, string sVecteur)
        {
            Aes oAes = Aes.Create();
            using (SHA256 oSha = SHA256.Create())
                oAes.Key = oSha.ComputeHash(Encoding.UTF8.GetBytes(sCle));
            using (MD5 oMd5 = MD5.Create())
                oAes.IV = oMd5.ComputeHash(Encoding.UTF8.GetBytes(sVecteur));
            return oAes;
        }
    }
}
