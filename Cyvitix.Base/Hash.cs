using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Cyvitix.Base
{
    /// <summary>
    /// The algorithm is SHA-256, with a 256-bit HashSize and 32-byte results.
    /// </summary>
    public static class Hash
    {
        private static SHA256Managed m_Alg;

        /// <summary>
        /// A single shared algorithm instance is used by every call; each call locks it, as
        /// concurrent calls would otherwise share its state.
        /// </summary>
        static Hash()
        {
            m_Alg = new SHA256Managed();
        }

        public static HashAlgorithm Algorithm
        {
            get { return m_Alg; }
        }

        public static int HashSize
        {
            get { return m_Alg.HashSize; }
        }

        public static byte[] ComputeHash(byte[] data)
        {
            lock (m_Alg) return m_Alg.ComputeHash(data);
        }

        public static byte[] ComputeHash(byte[] data, int start, int len)
        {
            lock (m_Alg) return m_Alg.ComputeHash(data, start, len);
        }

        public static byte[] ComputeHash(Stream strm)
        {
            lock (m_Alg) return m_Alg.ComputeHash(strm);
        }

        private static string GetHash(string input)
        {
            // Convert the input string to a byte array and compute the hash.
            byte[] data =  ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // Lower-case hex, two characters per byte, giving 64 characters for SHA-256.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// Compares the SHA-256 of the input's UTF-8 bytes with a hex string, ignoring case, so
        /// upper-case hex from ByteArrayToString also matches.
        /// </summary>
        public static bool VerifyHash(string input, string hash)
        {
            // Hash the input.
            string hashOfInput = GetHash(input);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            if (0 == comparer.Compare(hashOfInput, hash))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
