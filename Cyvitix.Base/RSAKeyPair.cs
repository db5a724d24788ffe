/*
 * Holds an RSA key pair in one RSACryptoServiceProvider and offers decryption, signing, key
 * export, equality by modulus and two binary encodings of the eight RSA components. The
 * constructors either generate a 1024-bit key or import a deep copy of supplied parameters, and
 * can place the key in a named machine key-store container. .NET serialization writes one blob
 * with one-byte lengths, while Pack and the unpacking constructor use a 16-byte header and
 * four-byte lengths in a different component order, so the two formats are not interchangeable.
 * Public operations check m_RSA, which Dispose sets to null, and Decrypt shares one scratch buffer
 * under a lock on the instance.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace Cyvitix.Base
{
    /// <summary>
    /// this class encapsulates an RSA keypair. Note that both public and
    /// private keys can be obtained from the instance. This is useful,
    /// for example, to serialize the instance to disk for later reuse. If
    /// you abtin both private and public keys of any asymetruc key pair,
    /// you should take care to store those in a securely encrytped way.
    /// The syntactic sugar wrapper functionality is provided via the Cyvitix.Base
    /// library. This library is also able to store the RSA key pair in 
    /// a keystore, if one is so desired.
    /// </summary>
    [Serializable()]
	public class RSAKeyPair : IDisposable, ISerializable
	{
        /// <summary>
        /// clone an RSAParameters, copying all components over to a new
        /// instance
        /// </summary>
        internal static RSAParameters CloneRSAParams(RSAParameters p)
        {
            // Starts from a default RSAParameters, so any component that is null in p stays null
            // in the copy. Every non-null array is copied into a fresh array of the same length,
            // so later changes to p's arrays do not reach the result.
            RSAParameters tmpret = new RSAParameters();
            int iLength = 0;

            // The same null check and copy is repeated for each of the eight components, and each
            // writes only its own field, so their order does not matter.
            if (p.D != null)
            {
                iLength = p.D.Length;
                tmpret.D = new byte[iLength];
                Buffer.BlockCopy(p.D, 0, tmpret.D, 0, iLength);
            }
            if (p.DP != null)
            {
                iLength = p.DP.Length;
                tmpret.DP = new byte[iLength];
                Buffer.BlockCopy(p.DP, 0, tmpret.DP, 0, iLength);
            }
            if (p.DQ != null)
            {
                iLength = p.DQ.Length;
                tmpret.DQ = new byte[iLength];
                Buffer.BlockCopy(p.DQ, 0, tmpret.DQ, 0, iLength);
            }
            if (p.Exponent != null)
            {
                iLength = p.Exponent.Length;
                tmpret.Exponent = new byte[iLength];
                Buffer.BlockCopy(p.Exponent, 0, tmpret.Exponent, 0, iLength);
            }
            if (p.InverseQ != null)
            {
                iLength = p.InverseQ.Length;
                tmpret.InverseQ = new byte[iLength];
                Buffer.BlockCopy(p.InverseQ, 0, tmpret.InverseQ, 0, iLength);
            }
            if (p.Modulus != null)
            {
                iLength = p.Modulus.Length;
                tmpret.Modulus = new byte[iLength];
                Buffer.BlockCopy(p.Modulus, 0, tmpret.Modulus, 0, iLength);
            }
            if (p.P != null)
            {
                iLength = p.P.Length;
                tmpret.P = new byte[iLength];
                Buffer.BlockCopy(p.P, 0, tmpret.P, 0, iLength);
            }
            if (p.Q != null)
            {
                iLength = p.Q.Length;
                tmpret.Q = new byte[iLength];
                Buffer.BlockCopy(p.Q, 0, tmpret.Q, 0, iLength);
            }

            return tmpret;
        }

        /// <summary>
        /// the key size of all RSA keypairs in bits
        /// </summary>
        public static int KeySize
        {
            get
            {
                // Fixed at 1024 bits, so the constructors create keys with a 128-byte modulus.
                // Keys imported from parameters may have another size, which is why Decrypt reads
                // m_RSA.KeySize instead of this value.
                return 1024;
            }
        }

        /// <summary>
        /// std serializable header data
        /// </summary>
        private const int i_AssemblyID = 100; // Cyvitix.Base
        /// <summary>
        /// Pack writes the assembly ID as four bytes and the type ID as two. The unpacking
        /// constructor rejects a buffer unless both match these constants.
        /// </summary>
        private const int i_TypeID = 2; // RSAKeyPair
        /// <summary>
        /// Only the major version is compared when unpacking. The minor version is written but not
        /// compared.
        /// </summary>
        private const byte i_MajorVer = 1;
        private const byte i_MinorVer = 0;

        /// <summary>
        /// Scratch block for Decrypt, sized 128 bytes to match a 1024-bit key. Decrypt reallocates
        /// it under the instance lock when the key's block size differs, and it is excluded from
        /// serialization.
        /// </summary>
        [NonSerialized] private byte[] m_TmpBuf = new byte [128];
        /// <summary>
        /// The single provider every operation goes through. Dispose sets it to null, after which
        /// the public members throw, Equals returns false and GetHashCode returns 0.
        /// </summary>
        [NonSerialized] private RSACryptoServiceProvider m_RSA;
        
        /// <summary>
        /// a new RSA keypair is generated with the specified
        /// key size. This is the preferred constructor
        /// </summary>
		public RSAKeyPair() 
        {
            // With PersistKeyInCsp false, the freshly generated key is kept out of any lasting key
            // container, so it lives only as long as this provider.
            m_RSA = new RSACryptoServiceProvider(RSAKeyPair.KeySize);
            m_RSA.PersistKeyInCsp = false;
        }

        /// <summary>
        /// an RSA keypair is generated and directly stored in the 
        /// windows key store with the provided name
        /// </summary>
        public RSAKeyPair(string keyContainerName) 
        {
            CspParameters p = new CspParameters();
            // Uses the machine-wide key store, not the user's, under the given container name.
            p.Flags = CspProviderFlags.UseMachineKeyStore;
            p.KeyContainerName = keyContainerName;
            m_RSA = new RSACryptoServiceProvider(RSAKeyPair.KeySize, p);
        }

        /// <summary>
        /// an RSA keypair is generated from the provided components. Some
        /// additional checks are also performed.
        /// </summary>
        public RSAKeyPair (System.Security.Cryptography.RSAParameters keys) 
        {
            // Only Q is checked. A public-only set, with just modulus and exponent, has Q null and
            // is rejected before any provider is created.
            if (keys.Q == null)
            {
                throw new ASSecurityException("the provided key pair does not contain the private key");
            }

            m_RSA = new RSACryptoServiceProvider(RSAKeyPair.KeySize);
            // Imports a deep copy made by CloneRSAParams, so the parameters handed to the provider
            // share no arrays with the caller's struct.
            m_RSA.ImportParameters(RSAKeyPair.CloneRSAParams(keys));
            m_RSA.PersistKeyInCsp = false;
        }

        /// <summary>
        /// as above, and the resulting keypair is directly stored in 
        /// the windows key store with the provided name.
        /// </summary>
        public RSAKeyPair (System.Security.Cryptography.RSAParameters keys,
                            string keyContainerName) 
        {
            if (keys.Q == null)
            {
                throw new ASSecurityException("the provided key pair does not contain the private key");
            }

            CspParameters p = new CspParameters();
            p.Flags = CspProviderFlags.UseMachineKeyStore;
            p.KeyContainerName = keyContainerName;
            m_RSA = new RSACryptoServiceProvider(RSAKeyPair.KeySize, p);
            m_RSA.ImportParameters(RSAKeyPair.CloneRSAParams(keys));
            // Persistence is set after the import so the imported key stays in the named machine
            // container beyond this instance. Dispose(true) turns it off again so the key is
            // removed.
            m_RSA.PersistKeyInCsp = true;
        }

        /// <summary>
        /// standard deseralization constructor. It is highly adviseable
        /// to use SecuritySerializers to perform encryption/decrypion of 
        /// these binaty blobs
        /// </summary>
        protected RSAKeyPair(SerializationInfo info,
                            StreamingContext context)
        {
            // Reads blob "A" written by GetObjectData. It holds eight fields in the order
            // Exponent, Modulus, D, DP, DQ, InverseQ, P, Q, each a one-byte length followed by
            // that many bytes, with length 0 standing for null. ipos moves past the length byte
            // and the data, so each field starts where the previous one ended.
            RSAParameters r = new RSAParameters();
            Type t = typeof (System.Array);
            byte[] binfo = (byte[]) info.GetValue("A", t);
            byte[] comp = null;
            int ipos = 0;

            // Example: a 3-byte exponent is stored as the byte 3 followed by three bytes, so ipos
            // goes from 0 to 4 and the modulus length byte is read at index 4.
            if (binfo[ipos] > 0)
            {
                comp = new byte[binfo[ipos++]];
                Buffer.BlockCopy(binfo, ipos, comp, 0, comp.Length);
                r.Exponent = comp;
                ipos += comp.Length;
            }
            else
            {
                // A zero length still uses up its byte, so the next field's length is read at the
                // right offset.
                ++ipos;
                r.Exponent = null;
            }

            if (binfo[ipos] > 0)
            {
                comp = new byte[binfo[ipos++]];
                Buffer.BlockCopy(binfo, ipos, comp, 0, comp.Length);
                r.Modulus = comp;
                ipos += comp.Length;
            }
            else
            {
                ++ipos;
                r.Modulus = null;
            }

            if (binfo[ipos] > 0)
            {
                comp = new byte[binfo[ipos++]];
                Buffer.BlockCopy(binfo, ipos, comp, 0, comp.Length);
                r.D = comp;
                ipos += comp.Length;
            }
            else
            {
                ++ipos;
                r.D = null;
            }

            if (binfo[ipos] > 0)
            {
                comp = new byte[binfo[ipos++]];
                Buffer.BlockCopy(binfo, ipos, comp, 0, comp.Length);
                r.DP = comp;
                ipos += comp.Length;
            }
            else
            {
                ++ipos;
                r.DP = null;
            }

            
            if (binfo[ipos] > 0)
            {
                comp = new byte[binfo[ipos++]];
                Buffer.BlockCopy(binfo, ipos, comp, 0, comp.Length);
                r.DQ = comp;
                ipos += comp.Length;
            }
            else
            {
                ++ipos;
                r.DQ = null;
            }

            if (binfo[ipos] > 0)
            {
                comp = new byte[binfo[ipos++]];
                Buffer.BlockCopy(binfo, ipos, comp, 0, comp.Length);
                r.InverseQ = comp;
                ipos += comp.Length;
            }
            else
            {
                ++ipos;
                r.InverseQ = null;
            }

            if (binfo[ipos] > 0)
            {
                comp = new byte[binfo[ipos++]];
                Buffer.BlockCopy(binfo, ipos, comp, 0, comp.Length);
                r.P = comp;
                ipos += comp.Length;
            }
            else
            {
                ++ipos;
                r.P = null;
            }

            if (binfo[ipos] > 0)
            {
                comp = new byte[binfo[ipos++]];
                Buffer.BlockCopy(binfo, ipos, comp, 0, comp.Length);
                r.Q = comp;
                ipos += comp.Length;
            }
            else
            {
                ++ipos;
                r.Q = null;
            }

            // The provider is built with its default key size, and ImportParameters then replaces
            // the key with the decoded components.
            m_RSA = new RSACryptoServiceProvider();
            m_RSA.ImportParameters(r);
        }

        #region ISerializable Members
        /// <summary>
        /// standard serialization method. Note the the returned info
        /// is *NOT* encrypted, and it is highly recommended that security
        /// derializers are used to perform encryption/decryption of this 
        /// data.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (m_RSA == null)
            {
                throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
            }

            // Exports the private components too, so the blob carries the whole key in plain form.
            RSAParameters r = m_RSA.ExportParameters (true);
            // Starts at 8 for one length byte per component, then adds each component's byte
            // count. Example for a 1024-bit key with a 3-byte exponent: 8 + 3 + 128 + 128 + 5 * 64
            // = 587 bytes.
            int iLength = 8;

            iLength += r.Exponent == null ? 0 : r.Exponent.Length;
            iLength += r.Modulus == null ? 0 : r.Modulus.Length;
            iLength += r.D == null ? 0 : r.D.Length;
            iLength += r.DP == null ? 0 : r.DP.Length;
            iLength += r.DQ == null ? 0 : r.DQ.Length;
            iLength += r.InverseQ == null ? 0 : r.InverseQ.Length;
            iLength += r.P == null ? 0 : r.P.Length;
            iLength += r.Q == null ? 0 : r.Q.Length;

            int ipos = 0;
            byte[] carr = new byte[iLength]; //will store the binary array

            // The field order here must match the deserialization constructor exactly. Each length
            // is cast to a single byte, which holds 0 to 255, enough for the 128-byte components
            // of a 1024-bit key.
            if (r.Exponent != null)
            {
                carr[ipos++] = (byte) r.Exponent.Length;
                Buffer.BlockCopy(r.Exponent, 0, carr, ipos, r.Exponent.Length);
                ipos += r.Exponent.Length;
            }
            else
            {
                // A null component is written as a single 0 byte, which the deserializer reads
                // back as null.
                carr[ipos++] = 0;
            }

            if (r.Modulus != null)
            {
                carr[ipos++] = (byte) r.Modulus.Length;
                Buffer.BlockCopy(r.Modulus, 0, carr, ipos, r.Modulus.Length);
                ipos += r.Modulus.Length;
            }
            else
            {
                carr[ipos++] = 0;
            }

            if (r.D != null)
            {
                carr[ipos++] = (byte) r.D.Length;
                Buffer.BlockCopy(r.D, 0, carr, ipos, r.D.Length);
                ipos += r.D.Length;
            }
            else
            {
                carr[ipos++] = 0;
            }

            if (r.DP != null)
            {
                carr[ipos++] = (byte) r.DP.Length;
                Buffer.BlockCopy(r.DP, 0, carr, ipos, r.DP.Length);
                ipos += r.DP.Length;
            }
            else
            {
                carr[ipos++] = 0;
            }

            if (r.DQ != null)
            {
                carr[ipos++] = (byte) r.DQ.Length;
                Buffer.BlockCopy(r.DQ, 0, carr, ipos, r.DQ.Length);
                ipos += r.DQ.Length;
            }
            else
            {
                carr[ipos++] = 0;
            }

            if (r.InverseQ != null)
            {
                carr[ipos++] = (byte) r.InverseQ.Length;
                Buffer.BlockCopy(r.InverseQ, 0, carr, ipos, r.InverseQ.Length);
                ipos += r.InverseQ.Length;
            }
            else
            {
                carr[ipos++] = 0;
            }

            if (r.P != null)
            {
                carr[ipos++] = (byte) r.P.Length;
                Buffer.BlockCopy(r.P, 0, carr, ipos, r.P.Length);
                ipos += r.P.Length;
            }
            else
            {
                carr[ipos++] = 0;
            }

            if (r.Q != null)
            {
                carr[ipos++] = (byte) r.Q.Length;
                Buffer.BlockCopy(r.Q, 0, carr, ipos, r.Q.Length);
                ipos += r.Q.Length;
            }
            else
            {
                carr[ipos++] = 0;
            }

            // Stored as a byte array under the single name "A", the name the deserialization
            // constructor looks up.
            info.AddValue("A", carr);
        }
        #endregion

        /// <summary>
        /// decrypt the data buffer using the current RSA keypair
        /// </summary>
        public byte[] Decrypt(byte[] data, int startpos, int len)
        {
            if (m_RSA == null)
            {
                throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
            }

            // Rejects a zero or negative length, a negative start and any range running past the
            // end of data.
            if (
                startpos < 0 || 
                len <= 0 || 
                startpos + len > data.Length
                )
            {
                throw new ArgumentOutOfRangeException("startpos and len do not specify a valid range in the input data buffer");
            }

            // Read from the provider, not the static KeySize, so an imported key of another size
            // gets its own block size.
            int iBlockSize = m_RSA.KeySize / 8;

            // Ciphertext must be a run of whole RSA blocks. For example, 300 bytes with 128-byte
            // blocks is rejected because 300 % 128 = 44.
            if (len % iBlockSize != 0)
            {
                throw new ASSecurityException("The length of data to decrypt is not a multiple of the Assymetric block size!");
            }

            int istop = (len / iBlockSize) - 1; //iBlockSize = assymetric block size (128 bytes for 1024 bits). Every full block 
                                         //decrypts to iBlockSize - 11 bytes, which is used to check integrity 
                                         //of the decrypted data.

            int endpos = (startpos + (iBlockSize*istop));
            byte[] endret = null;
            byte[] ret = null;
            int ipos = 0;
            int iLen = 0;

            // The lock guards m_TmpBuf, which every Decrypt call on this instance reuses for each
            // block.
            lock (this)
            {
                if (m_TmpBuf.Length != iBlockSize)
                {
                    m_TmpBuf = new byte[iBlockSize];
                }

                // The last block is decrypted first because its plaintext may be shorter than a
                // full block, and knowing its length lets ret be sized once. Example: len = 384
                // gives istop = 2 and endpos = startpos + 256. If that block yields 50 bytes, iLen
                // = 2 * 117 + 50 = 284.
                Buffer.BlockCopy(data, endpos, m_TmpBuf, 0, iBlockSize);
                endret = m_RSA.Decrypt(m_TmpBuf, false);

                iLen = (istop * (iBlockSize - 11)) + (endret == null ? 0 : endret.Length);
                ret = new byte[iLen];
                // Taking the last block out of len leaves the loop to walk only the leading full
                // blocks, in order, from startpos.
                len -= iBlockSize;

                // In the example, two passes copy 117 bytes each into ret at offsets 0 and 117,
                // leaving ipos at 234 for the final block.
                while (len >= iBlockSize)
                {
                    Buffer.BlockCopy(data, startpos, m_TmpBuf, 0, iBlockSize);
                    startpos += iBlockSize;
                    len -= iBlockSize;

                    byte[] tmp = m_RSA.Decrypt(m_TmpBuf, false);
                    // Every block before the last must yield exactly iBlockSize - 11 bytes to fit
                    // the size precomputed for ret. A block of any other length throws instead of
                    // leaving a gap or overrunning.
                    if (tmp.Length != iBlockSize - 11)
                    {
                        throw new ASSecurityException("Bug check failed - decrypted block size different from that expected");
                    }

                    Buffer.BlockCopy(tmp, 0, ret, ipos, tmp.Length);
                    ipos += tmp.Length;
                }
            }

            // Done after the lock is released, since endret and ret are local to this call.
            if (endret != null) 
                Buffer.BlockCopy(endret, 0, ret, ipos, endret.Length);    
            
            return ret;
        }

        /// <summary>
        /// signs the input data buffer. It is adviseable to use 
        /// security serializer classes for these purposes instead of 
        /// direct use of this API
        /// </summary>
        public byte[] Sign(byte[] data)
        {
            if (m_RSA == null)
            {
                throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
            }

            // The data is hashed with MD5 and the hash is signed with the private key. A verifier
            // must use the same hash name with the matching public key.
            return m_RSA.SignData(data, "MD5");
        }

        /// <summary>
        /// signs the input data buffer, as above, for a subrange of the 
        /// data buffer
        /// </summary>
        public byte[] Sign (byte[] data, int startpos, int len)
        {
            if (m_RSA == null)
            {
                throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
            }

            // Only the len bytes starting at data[startpos] are hashed and signed, with the same
            // MD5 hash as the whole-buffer overload.
            return m_RSA.SignData(data, startpos, len, "MD5");
        }

        /// <summary>
        /// accessor to get hold of the public keypair
        /// </summary>
        public RSAPubkey PublicKey
        {
            get
            {
                if (m_RSA == null)
                {
                    throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
                }

                // Exports only the public components, modulus and exponent, and wraps them in a
                // new RSAPubkey on every call.
                return new RSAPubkey(m_RSA.ExportParameters(false));
            }
        }

        /// <summary>
        /// accessor to get hold of the raw system components of the 
        /// public keypair.
        /// </summary>
        public RSAParameters PublicKeyParameters
        {
            get
            {
                if (m_RSA == null)
                {
                    throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
                }

                // Returns the public components only, so the private fields of the struct are
                // null.
                return m_RSA.ExportParameters(false);
            }
        }

        /// <summary>
        /// accessor to get hold of the private keypair. Also see comments
        /// on the serialization/deserialization classes.
        /// </summary>
        public RSAParameters PrivateKeyParameters
        {
            get
            {
                if (m_RSA == null)
                {
                    throw new ASSecurityException("this instance of RSAKeyPair is disposed and cannot be reused");
                }

                // Includes every private component. This is the same export that Pack and
                // GetObjectData write out.
                return m_RSA.ExportParameters(true);
            }
        }

        /// <summary>
        /// standard disposal interface. This ensures that the RSA
        /// crypto service provider is disposed of cleanly.
        /// </summary>
		public void Dispose()
		{
            // Passing false leaves persistence as it was, so a key stored in a named container by
            // the container constructors stays there after disposal.
            Dispose(false);
        }

        /// <summary>
        /// A second call finds m_RSA null and does nothing.
        /// </summary>
        public void Dispose(bool bDeleteInCsp)
        {
            if (m_RSA != null)
            {
                if (bDeleteInCsp)
                {
                    // Turning persistence off before Clear makes the provider delete the key from
                    // its container when it is released.
                    m_RSA.PersistKeyInCsp = false;
                }
                m_RSA.Clear();
                // Nulling the field is what marks the instance as disposed for every other member.
                m_RSA = null;
            }
        }

        /// <summary>
        /// overrides of various handy equivalence checks. Note that these
        /// all operate on the relevant public keypairs since they are the 
        /// most relevant for such purposes.
        /// </summary>
        public override bool Equals (object obj) 
        {
            // A disposed instance equals nothing, not even itself.
            if (m_RSA == null)
            {
                return false;
            }

            // Only the moduli are compared, so a key pair equals its own public key, an RSAPubkey
            // or a boxed RSAParameters with the same modulus.
            byte[] src = m_RSA.ExportParameters(false).Modulus;
            byte[] dst = null;

            // Any other type, null or a disposed RSAKeyPair leaves dst null, so the result is
            // false.
            if (obj is RSAKeyPair && ((RSAKeyPair)obj).m_RSA != null) 
                dst = ((RSAKeyPair)obj).PublicKeyParameters.Modulus;
            else if (obj is RSAPubkey)
                dst = ((RSAPubkey)obj).Key.Modulus;
            else if (obj is RSAParameters)
                dst = ((RSAParameters)obj).Modulus;

            if (src != null && dst != null) 
            {
                int iSrcLen = src.Length;

                // Moduli of different lengths are unequal without looking at their contents.
                // Otherwise the first differing byte ends the comparison.
                if (iSrcLen == dst.Length) 
                {
                    for (int i = 0; i < iSrcLen; i++)
                    {
                        if (src[i] != dst[i])
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
            
            return false;
        }

        public override int GetHashCode()
        {
            if (m_RSA == null)
            {
                return 0;
            }

            // The hash uses only the modulus, matching Equals, so equal key pairs give equal
            // hashes.
            byte[] mod = m_RSA.ExportParameters(true).Modulus;

            if (mod == null)
                return 0;

            int iLen = mod.Length;

            // Bytes past the last multiple of four are dropped. For example, a 130-byte modulus
            // uses its first 128 bytes.
            if ((iLen % 4) != 0)
            {
                iLen = iLen - (iLen % 4);
            }

            int iRet = 0;
            for (int i = 0; i < iLen; i += 4)
            {
                // Each 4-byte chunk is read with BitConverter and XORed into the result, so a
                // 128-byte modulus contributes 32 words.
                iRet = iRet ^ BitConverter.ToInt32 (mod, i);
            }
            return iRet;
        }

        /// <summary>
        /// pack the contents of this class. It is recommended that security
        /// deserializers are used to perform encryption/decryption of this 
        /// packed data.
        /// </summary>
        private int Pack(ref byte[] buf, int pos) 
        {
            // Layout: a four-byte total length, the four ASCII bytes "ASER", a four-byte assembly
            // ID, a two-byte type ID and one byte each for the major and minor versions. Then come
            // eight components in the order D, DP, DQ, Exponent, InverseQ, Modulus, P, Q, each a
            // four-byte length followed by its bytes.
            int iPos = pos;
            RSAParameters r = this.PrivateKeyParameters;
            byte[] magic = System.Text.Encoding.ASCII.GetBytes("ASER");
            int i = 16; //assembly, type, lenfield, magic, version numbers

            // 16 header bytes plus eight four-byte length fields, then the component bytes. For a
            // 1024-bit key with a 3-byte exponent: 16 + 32 + 579 = 627.
            i += sizeof(int) * 8;
            i += r.D == null ? 0 : r.D.Length;
            i += r.DP == null ? 0 : r.DP.Length;
            i += r.DQ == null ? 0 : r.DQ.Length;
            i += r.Exponent == null ? 0 : r.Exponent.Length;
            i += r.InverseQ == null ? 0 : r.InverseQ.Length;
            i += r.Modulus == null ? 0 : r.Modulus.Length;
            i += r.P == null ? 0 : r.P.Length;
            i += r.Q == null ? 0 : r.Q.Length;
                
            // With a caller buffer, the space from pos must hold all i bytes, or it throws before
            // writing anything. With null, a buffer of pos + i bytes is created and handed back
            // through ref, with its first pos bytes left zero.
            if (buf != null) 
            {
                if (buf.Length < i + pos) 
                {
                    throw new System.ApplicationException("Insufficient space in provided buffer to pack");
                }
            }
            else 
            {
                buf = new byte[i + pos];
            }

            // The length field holds i, the full packed size including this field and the header.
            // The unpacking constructor uses it to check that the buffer is long enough.
            Buffer.BlockCopy(BitConverter.GetBytes(i), 0, buf, iPos, 4); iPos += 4;

            Buffer.BlockCopy(magic, 0, buf, iPos, 4); iPos += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(RSAKeyPair.i_AssemblyID), 0, buf, iPos, 4); iPos += 4;
            Buffer.BlockCopy(BitConverter.GetBytes((UInt16) RSAKeyPair.i_TypeID), 0, buf, iPos, 2); iPos += 2;
            buf[iPos++] = RSAKeyPair.i_MajorVer;
            buf[iPos++] = RSAKeyPair.i_MinorVer;

            #region RSA components
            // Four zero bytes, written as the length of a null component. The unpacking
            // constructor turns a length of 0 back into null.
            byte[] bNegOne = new byte[4];
            int iLen = 0;

            if (r.D == null) 
            {
                Buffer.BlockCopy(bNegOne, 0, buf, iPos, 4);
                iPos += 4;
            }
            else 
            {
                iLen = r.D.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(iLen), 0, buf, iPos, 4);
                iPos += 4;
                Buffer.BlockCopy(r.D, 0, buf, iPos, iLen);
                iPos += iLen;
            }

            if (r.DP == null) 
            {
                Buffer.BlockCopy(bNegOne, 0, buf, iPos, 4);
                iPos += 4;
            }
            else 
            {
                iLen = r.DP.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(iLen), 0, buf, iPos, 4);
                iPos += 4;
                Buffer.BlockCopy(r.DP, 0, buf, iPos, iLen);
                iPos += iLen;
            }

            if (r.DQ == null) 
            {
                Buffer.BlockCopy(bNegOne, 0, buf, iPos, 4);
                iPos += 4;
            }
            else 
            {
                iLen = r.DQ.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(iLen), 0, buf, iPos, 4);
                iPos += 4;
                Buffer.BlockCopy(r.DQ, 0, buf, iPos, iLen);
                iPos += iLen;
            }

            if (r.Exponent == null) 
            {
                Buffer.BlockCopy(bNegOne, 0, buf, iPos, 4);
                iPos += 4;
            }
            else 
            {
                iLen = r.Exponent.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(iLen), 0, buf, iPos, 4);
                iPos += 4;
                Buffer.BlockCopy(r.Exponent, 0, buf, iPos, iLen);
                iPos += iLen;
            }

            if (r.InverseQ == null) 
            {
                Buffer.BlockCopy(bNegOne, 0, buf, iPos, 4);
                iPos += 4;
            }
            else 
            {
                iLen = r.InverseQ.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(iLen), 0, buf, iPos, 4);
                iPos += 4;
                Buffer.BlockCopy(r.InverseQ, 0, buf, iPos, iLen);
                iPos += iLen;
            }

            if (r.Modulus == null) 
            {
                Buffer.BlockCopy(bNegOne, 0, buf, iPos, 4);
                iPos += 4;
            }
            else 
            {
                iLen = r.Modulus.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(iLen), 0, buf, iPos, 4);
                iPos += 4;
                Buffer.BlockCopy(r.Modulus, 0, buf, iPos, iLen);
                iPos += iLen;
            }

            if (r.P == null) 
            {
                Buffer.BlockCopy(bNegOne, 0, buf, iPos, 4);
                iPos += 4;
            }
            else 
            {
                iLen = r.P.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(iLen), 0, buf, iPos, 4);
                iPos += 4;
                Buffer.BlockCopy(r.P, 0, buf, iPos, iLen);
                iPos += iLen;
            }

            if (r.Q == null) 
            {
                Buffer.BlockCopy(bNegOne, 0, buf, iPos, 4);
                iPos += 4;
            }
            else 
            {
                iLen = r.Q.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(iLen), 0, buf, iPos, 4);
                iPos += 4;
                Buffer.BlockCopy(r.Q, 0, buf, iPos, iLen);
                iPos += iLen;
            }
            #endregion
			
			// Returns the number of bytes written, not the position after them, so the next free
			// index is pos + i.
			return i;
        }

        /// <summary>
        /// buf is passed by value, so the caller sees output only in the array it supplied,
        /// starting at pos.
        /// </summary>
        public int Pack(byte[] buf, int pos) 
        {
            return Pack (ref buf, pos);
        }
		
		public byte[] Pack() 
		{
			// Starting from null makes the private overload allocate exactly the packed size, so
			// the result holds nothing else.
			byte[] ret = null;
			Pack (ref ret, 0);
			return ret;
		}
		
		public static RSAKeyPair Unpack (byte[] ba) 
		{
			// Reads from offset 0, so the packed data must start the array, as the output of
			// Pack() does.
			return new RSAKeyPair (ba, 0);
		}
			
		/// <summary>
        /// initializes a new instance of the RSAKeyPair class by deserializing
		/// a binary buffer obtained from a previous serialization operation
        /// </summary>
		public RSAKeyPair (byte[] serdata, int pos) 
		{
			// Kept so the total length field, which counts from the start of the record, can be
			// checked against the buffer.
			int iInitialPos = pos;

			// check to see whether the given buffer can contain
			// atleast the length field + header
			if (serdata.Length - pos < 16)
			{
				throw new System.ApplicationException ("Corrupt packed data");
            }

			int iLen = BitConverter.ToInt32(serdata, pos); pos += 4;

			// read, check the serialization header
			string magic = System.Text.Encoding.ASCII.GetString(serdata, pos, 4); pos += 4;
			uint assemblyid = BitConverter.ToUInt32 (serdata, pos); pos += 4;
			UInt16 typeid = BitConverter.ToUInt16 (serdata, pos); pos += 2;
			byte majorver = serdata[pos++];
			byte minorver = serdata[pos++];
	
			// A record from another type or assembly is refused before any component is read.
			if (assemblyid != RSAKeyPair.i_AssemblyID || typeid != RSAKeyPair.i_TypeID)
			{
				throw new System.ApplicationException ("Packaged type is wrong");
			}

			if (majorver != RSAKeyPair.i_MajorVer)
			{
				throw new System.ApplicationException ("Incompatible package version");
			}

			// read serdata and create a crypto service provider
            System.Security.Cryptography.RSAParameters r = 
				new System.Security.Cryptography.RSAParameters();
			int iCompLen = 0;

			int iReadIndex = pos;
			// Components are read only when the buffer holds the full iLen bytes from the record
			// start, and otherwise it throws. Example: a 627-byte record at pos 10 needs
			// serdata.Length of at least 637.
			if (serdata.Length >= iInitialPos + iLen) 
			{
				iCompLen = BitConverter.ToInt32 (serdata, iReadIndex); iReadIndex += 4;
				// A length of 0, which Pack writes for null, yields null. A positive length copies
				// that many bytes and moves iReadIndex past them.
				if (iCompLen > 0) 
				{
					r.D = new byte[iCompLen];
					Buffer.BlockCopy(serdata, iReadIndex, r.D, 0, iCompLen);
					iReadIndex += iCompLen;
				}
				else 
				{
					r.D = null;
				}

				iCompLen = BitConverter.ToInt32 (serdata, iReadIndex); iReadIndex += 4;
				if (iCompLen > 0) 
				{
					r.DP = new byte[iCompLen];
					Buffer.BlockCopy(serdata, iReadIndex, r.DP, 0, iCompLen);
					iReadIndex += iCompLen;
				}
				else 
				{
					r.DP = null;
				}

				iCompLen = BitConverter.ToInt32 (serdata, iReadIndex); iReadIndex += 4;
				if (iCompLen > 0) 
				{
					r.DQ = new byte[iCompLen];
					Buffer.BlockCopy(serdata, iReadIndex, r.DQ, 0, iCompLen);
					iReadIndex += iCompLen;
				}
				else 
				{
					r.DQ = null;
				}

				iCompLen = BitConverter.ToInt32 (serdata, iReadIndex); iReadIndex += 4;
				if (iCompLen > 0) 
				{
					r.Exponent = new byte[iCompLen];
					Buffer.BlockCopy(serdata, iReadIndex, r.Exponent, 0, iCompLen);
					iReadIndex += iCompLen;
				}
				else 
				{
					r.Exponent = null;
				}

				iCompLen = BitConverter.ToInt32 (serdata, iReadIndex); iReadIndex += 4;
				if (iCompLen > 0) 
				{
					r.InverseQ = new byte[iCompLen];
					Buffer.BlockCopy(serdata, iReadIndex, r.InverseQ, 0, iCompLen);
					iReadIndex += iCompLen;
				}
				else 
				{
					r.InverseQ = null;
				}

                iCompLen = BitConverter.ToInt32(serdata, iReadIndex); iReadIndex += 4;
				if (iCompLen > 0) 
				{
					r.Modulus = new byte[iCompLen];
					Buffer.BlockCopy(serdata, iReadIndex, r.Modulus, 0, iCompLen);
					iReadIndex += iCompLen;
				}
				else 
				{
					r.Modulus = null;
				}

				iCompLen = BitConverter.ToInt32 (serdata, iReadIndex); iReadIndex += 4;
				if (iCompLen > 0) 
				{
					r.P = new byte[iCompLen];
					Buffer.BlockCopy(serdata, iReadIndex, r.P, 0, iCompLen);
					iReadIndex += iCompLen;
				}
				else 
				{
					r.P = null;
				}

				iCompLen = BitConverter.ToInt32 (serdata, iReadIndex); iReadIndex += 4;
				if (iCompLen > 0) 
				{
					r.Q = new byte[iCompLen];
					Buffer.BlockCopy(serdata, iReadIndex, r.Q, 0, iCompLen);
					iReadIndex += iCompLen;
				}
				else 
				{
					r.Q = null;
				}

                // A non-persisted 1024-bit provider whose key is replaced by the imported
                // components, as in the parameter constructor.
                m_RSA = new RSACryptoServiceProvider(RSAKeyPair.KeySize);
                m_RSA.ImportParameters(r);
                m_RSA.PersistKeyInCsp = false;
			}
			else 
			{
				throw new System.ApplicationException ("Out of data while unpacking");
			}
        }
    }
}
