/*
 * Extension helpers: upper-case hex MD5 digests of strings or byte arrays, and binary
 * serialisation of a SyncMessage.
 */
using SynTools;
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;

namespace SynSync.Common
{
    public static class Tools
    {
        /// <summary>
        /// Null or empty gives "" instead of a digest; other strings are hashed as their UTF-8
        /// bytes.
        /// </summary>
        public static string GetMD5(this string sMessage)
        {
            if (string.IsNullOrEmpty(sMessage))
                return string.Empty;
            return GetMD5(Encoding.UTF8.GetBytes(sMessage));
        }
        /// <summary>
        /// Turns the 16-byte MD5 into 32 upper-case hex characters; "X2" pads each byte, so 0x0A
        /// becomes "0A".
        /// </summary>
        public static string GetMD5(this byte[] oArray)
        {
            // get Md5 for comparaison
            byte[] result;
            using (MD5 md5 = MD5.Create())
                result = md5.ComputeHash(oArray);

            StringBuilder strBuild = new StringBuilder();
            for (int i = 0; i < result.Length; i++)
            {
                strBuild.Append(result[i].ToString("X2"));
            }
            return strBuild.ToString();
        }
        /// <summary>
        /// A null message throws, but a serialisation failure is only logged to the server log and
        /// returns null, so callers must check the result.
        /// </summary>
        public static byte[] BinarySerialize(this SyncMessage oMessageToSerialize)
        {
            if (oMessageToSerialize == null)
            	throw new ArgumentNullException("oMessageToSerialize", "SyncMessage.BinaryDeserialize() : SyncMessage class must not be null");
            
            byte[] oSerializedBytes = null;
            try
            {
                using (MemoryStream oMemoryStream = new MemoryStream())
                {
                    // BinaryFormatter needs SyncMessage and everything it references to be
                    // serialisable.
                    new BinaryFormatter().Serialize(oMemoryStream, oMessageToSerialize);
                    oSerializedBytes = oMemoryStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                Log.EcrireSyncServ("SyncMessage.BinarySerialize() : Error during serialization. Exception : " + ex.ToString(), Log.NIVEAULOG.Erreur);
            }
            return oSerializedBytes;
        }

    }
}
