/*
 * Wraps an RSA public key, held as its exponent and modulus. It uses the key to encrypt data in
 * PKCS#1 v1.5 blocks and to verify MD5 signatures. The key converts to and from two byte formats:
 * .NET serialization through GetObjectData and the protected constructor, and a Pack/Unpack layout
 * with a 16-byte header and 4-byte lengths. The RSACryptoServiceProvider is built from m_Pubkey on
 * the first Encrypt or ValidateSignature call, unless the XML constructor built it already. After
 * Dispose both of those calls throw ASSecurityException. Equals and GetHashCode look only at the
 * modulus.
 */
using System;
using System.Text;

using System.Runtime.Serialization;

using System.Security.Cryptography;

namespace Cyvitix.Base
{
    // Note: this instance, once constructed, is not threadsafe, but may be shared between threads with locking
    // Note 2: this instance, once disposed, cannot be reused

    [Serializable()]
    public class RSAPubkey : IDisposable, ISerializable 
    { private const uint i_AssemblyID = 100;
        /// <summary>
        /// These IDs and the version bytes go into every Pack header. The unpacking constructor
        /// rejects data whose assembly ID, type ID or major version differs, but it reads the minor
        /// version without comparing it.
        /// </summary>
        private const ushort i_TypeID = 1;
        private const byte i_MajorVer = 1;
        private const byte i_MinorVer = 0;

        /// <summary>
        /// Null until first needed; Dispose clears it and sets it back to null.
        /// </summary>
        [NonSerialized]
        private RSACryptoServiceProvider m_RSA;
        /// <summary>
        /// Only Exponent and Modulus are ever filled in or written out by either serialized form.
        /// </summary>
        [NonSerialized]
        private RSAParameters m_Pubkey;
        /// <summary>
        /// Holds exactly one block of plaintext (KeySize/8 - 11 bytes). It is reallocated whenever
        /// m_RSA is created and refilled for each full block in Encrypt.
        /// </summary>
        [NonSerialized]
        private byte[] m_TmpBuf;
        /// <summary>
        /// Once set, Encrypt and both ValidateSignature overloads throw; nothing clears it again.
        /// </summary>
        [NonSerialized]
        private bool b_Disposed = false;

        /// <summary>
        /// No provider is created here. The parameters are imported on the first Encrypt or
        /// ValidateSignature call.
        /// </summary>
        public RSAPubkey(RSAParameters pubkey)
        {
            m_Pubkey = pubkey;
        }

        public RSAPubkey(String xmlKeyString)
        { m_RSA = new RSACryptoServiceProvider();
            m_RSA.FromXmlString(xmlKeyString);
            // Passing false exports only the public exponent and modulus, so m_Pubkey holds no
            // private fields even if the XML contained them.
            m_Pubkey = m_RSA.ExportParameters(false);
            m_TmpBuf = new byte[m_RSA.KeySize / 8 - 11];
        }

        protected RSAPubkey(SerializationInfo info, StreamingContext context)
        { Type T = typeof(System.Array);

            // The layout is a length byte plus exponent bytes, then a length byte plus modulus
            // bytes, as written by GetObjectData.
            byte[] carray = (byte[]) info.GetValue("A", T);

            byte[] sarray = null;
            int pos = 0;
            // A zero length byte means the exponent was null; the else branch just steps over that
            // byte.
            if (carray[pos] > 0)
            { sarray = new byte[carray[pos++]];
                Buffer.BlockCopy(carray, pos, sarray, 0, sarray.Length);
                m_Pubkey.Exponent = sarray;
                pos += sarray.Length;
            } else
            { pos++;
                m_Pubkey.Exponent = null;
            }

            // the modulus is the last component, so its length is what remains; its length byte
            // wraps for keys of 2048 bits or more
            if (carray.Length - pos > 1)
            {
                // The pre-increment skips the modulus length byte, and the stored length is
                // ignored in favour of the bytes that remain. For a 3-byte exponent and 128-byte
                // modulus (133 bytes in all): pos is 4 after the exponent, becomes 5 here, and 133
                // - 5 = 128 bytes are copied.
                sarray = new byte[ carray.Length - ++pos ];
                Buffer.BlockCopy(carray, pos, sarray, 0, sarray.Length);
                m_Pubkey.Modulus = sarray;
                pos += sarray.Length;
            } else
            { pos++;
                m_Pubkey.Modulus = null;
            }
        }

        /// <summary>
        /// cnt is two length bytes plus both arrays. A 3-byte exponent and 128-byte modulus give
        /// 133 bytes: [3, e0, e1, e2, 128, m0 ... m127].
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        { int cnt = 2;
            cnt += ((m_Pubkey.Exponent == null) ? 0 :  m_Pubkey.Exponent.Length);
            cnt += ((m_Pubkey.Modulus == null) ? 0 : m_Pubkey.Modulus.Length);
            byte[] carray = new byte[ cnt ];
            int pos = 0;
            if ( m_Pubkey.Exponent != null)
            { carray[pos++] = (byte) m_Pubkey.Exponent.Length;
                Buffer.BlockCopy(m_Pubkey.Exponent, 0, carray, pos, m_Pubkey.Exponent.Length);
                pos += m_Pubkey.Exponent.Length;
            } else
            { carray[pos++] = 0;
            }

            if (m_Pubkey.Modulus != null)
            { carray[pos++] = (byte)m_Pubkey.Modulus.Length;
                Buffer.BlockCopy(m_Pubkey.Modulus, 0, carray, pos, m_Pubkey.Modulus.Length);
                pos += m_Pubkey.Modulus.Length;
            } else
            { carray[pos++] = 0;
            }

            info.AddValue("A", carray);
        }

        /// <summary>
        /// Splits data[startpos .. startpos+len) into plaintext chunks of KeySize/8 - 11 bytes.
        /// Each chunk is encrypted into one full KeySize/8 block, and the blocks are concatenated
        /// in input order.
        /// </summary>
        public byte[] Encrypt(byte[] data, int startpos, int len)
        { byte[] enc;

            if (b_Disposed)  throw new ASSecurityException("this instance of RSAPubkey is disposed and cannot be reused");
            
            // Rejects a range that falls outside data before any state is touched.
            if (startpos < 0 || len < 0 || startpos + len > data.Length)
            { throw new System.ArgumentOutOfRangeException("startpos and len do not specify a valid range in the input data buffer");
            }

            // First use of a key built from RSAParameters or from packed data: the provider is
            // created from the stored public parameters.
            if (m_RSA == null)
            { m_RSA = new RSACryptoServiceProvider();
                m_RSA.ImportParameters(RSAKeyPair.CloneRSAParams(m_Pubkey));

                // note that the length of the data is longer after the encryption occurs
                // according to the maximum block size rules defined in RSACryptoServiceProvider

                m_TmpBuf = new byte[m_RSA.KeySize / 8 - 11];
            }

            int iBlockSize = m_RSA.KeySize / 8;     // 128 bytes for 1024 bits
            int iDataSize = iBlockSize - 11;        // PKCS#1 v1.5 padding takes 11 bytes of each block
            // Ceiling division. With a 1024-bit key and len 300, iDataSize is 117, so nblock = 2 +
            // 1 = 3 and outSize = 384.
            int nblock = (len / iDataSize) + ((len % iDataSize > 0) ? (1) : (0));
            int outSize = nblock * iBlockSize;
            byte[] outbuf = new byte[ outSize ];
            int outPos = 0;

            lock (this)
            {
               // Consumes full chunks. In the 300-byte example this runs twice, leaving len at 66.
               while (len >= iDataSize)
               { Buffer.BlockCopy(data, startpos, m_TmpBuf, 0, iDataSize);
                    startpos += iDataSize;
                    len -= iDataSize;

                    enc = m_RSA.Encrypt(m_TmpBuf, false);
                    // Every output block must be exactly iBlockSize so that outbuf offsets stay
                    // aligned with nblock.
                    if (enc.Length != iBlockSize) throw new ASSecurityException("Bug check failed - encrypted block size different from that expected");

                    Buffer.BlockCopy(enc, 0, outbuf, outPos, iBlockSize);
                    outPos += iBlockSize;
                }
            }
            // must also encrypt the last block if it is not iDataSize bytes
            if (len > 0)
            { byte[] edata = new byte[ len ];
                // The provider encrypts the whole array it is given, so the short tail goes into a
                // new array of exactly len bytes rather than into the larger m_TmpBuf.
                Buffer.BlockCopy(data, startpos, edata, 0, len);
                byte[] fenc = m_RSA.Encrypt(edata, false);
                if (fenc.Length != iBlockSize) throw new ASSecurityException("Bug check failed - encrypted block size different from that expected");
                Buffer.BlockCopy(fenc, 0, outbuf, outPos, iBlockSize);
            }

            // The length is always nblock * iBlockSize; when len is 0 this is an empty array.
            return outbuf;
        }

        /// <summary>
        /// Hashes data with MD5 and checks signature against that hash with the public key. It
        /// returns false on a mismatch rather than throwing.
        /// </summary>
        public bool ValidateSignature(byte[] data, byte[] signature)
        {
            if (b_Disposed) throw new ASSecurityException("this instance of RSAPubkey is disposed and cannot be reused");

            if (m_RSA == null)
            {
                m_RSA = new RSACryptoServiceProvider();
                m_RSA.ImportParameters(RSAKeyPair.CloneRSAParams(m_Pubkey));

                // note that the length of the data is longer after the encryption occurs
                // according to the maximum block size rules defined in RSACryptoServiceProvider

                m_TmpBuf = new byte[m_RSA.KeySize / 8 - 11];
            }

            // The hash name is fixed, so only signatures made over an MD5 hash can validate here.
            return m_RSA.VerifyData(data, "MD5", signature);
        }

        /// <summary>
        /// Same check as the other overload, applied to a sub-range of data.
        /// </summary>
        public bool ValidateSignature(byte[] data, int startpos, int len, byte[] signature)
        {
            if (b_Disposed) throw new ASSecurityException("this instance of RSAPubkey is disposed and cannot be reused");

            if (m_RSA == null)
            {
                m_RSA = new RSACryptoServiceProvider();
                m_RSA.ImportParameters(RSAKeyPair.CloneRSAParams(m_Pubkey));

                // note that the length of the data is longer after the encryption occurs
                // according to the maximum block size rules defined in RSACryptoServiceProvider

                m_TmpBuf = new byte[m_RSA.KeySize / 8 - 11];
            }

            // Copies the range into its own array first; Buffer.BlockCopy throws if startpos and
            // len run past the end of data.
            byte[] dubytes = new byte[len];
            Buffer.BlockCopy(data, startpos, dubytes, 0, len);

            return m_RSA.VerifyData(dubytes, "MD5", signature);
        }

        /// <summary>
        /// RSAParameters is a struct, so callers get a copy whose Exponent and Modulus arrays are
        /// the same instances held here.
        /// </summary>
        public RSAParameters Key
        {
            get
            {
                return m_Pubkey;
            }
        }

        /// <summary>
        /// May be called more than once. Key, Equals, GetHashCode and Pack do not check b_Disposed
        /// and keep working afterwards.
        /// </summary>
        public void Dispose()
        { 
            if (m_RSA != null)
            { 
                m_RSA.Clear(); 
                m_RSA = null; 
            }

            b_Disposed = true;
        }

        /// <summary>
        /// Accepts an RSAKeyPair, an RSAPubkey or RSAParameters and compares moduli byte by byte,
        /// ignoring the exponent. Any other type, or a null modulus on either side, gives false.
        /// </summary>
        public override bool Equals(object obj)
        { byte[] pubkeycmp = m_Pubkey.Modulus;
            byte[] pubkeybase = null;

            if (obj is RSAKeyPair)
            {
                pubkeybase = ((RSAKeyPair)obj).PublicKeyParameters.Modulus;
            }
            else if (obj is RSAPubkey)
            {
                pubkeybase = ((RSAPubkey)obj).Key.Modulus;
            }
            else if (obj is RSAParameters)
            {
                pubkeybase = ((RSAParameters)obj).Modulus;
            }

            if (pubkeycmp != null && pubkeybase != null)
            {
                int len = pubkeycmp.Length;
                if (len == pubkeybase.Length)
                {
                    for (int i1 = 0; i1 < len; i1++)
                    {
                        if (pubkeycmp[i1] != pubkeybase[i1]) return false;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// XORs the modulus as 4-byte integers and drops any trailing bytes. A 129-byte modulus is
        /// cut to 128, giving 32 words. Equal moduli, as Equals requires, always give equal hashes.
        /// </summary>
        public override int GetHashCode()
        { byte[] pubkey = m_Pubkey.Modulus;
            int ilen = pubkey.Length;
            if (ilen % 4 != 0) ilen -= (ilen % 4);

            int xmod = 0;
            for (int i1 = 0; i1 < ilen; i1 += 4)
            {
                xmod ^= BitConverter.ToInt32(pubkey, i1);
            }

            return xmod;
        }

        /// <summary>
        /// Allocates a buffer of exactly the packed size and fills it from offset 0; identical in
        /// effect to Pack().
        /// </summary>
        public byte[] GetBytes()
        { 
            byte[] outbuf=null;
            Pack(ref outbuf, 0);
            return outbuf;
        }

        /// <summary>
        /// Writes into the caller's buffer at pos and returns the packed length. It throws
        /// ApplicationException when fewer than that many bytes remain after pos.
        /// </summary>
        public int Pack(byte[] buf, int pos)
        { 
            return Pack( ref buf, pos);
        }

        public byte[] Pack()
        { byte[] buf = null;
            Pack(ref buf, 0);
            return buf;
        }

        /// <summary>
        /// Layout, little- or big-endian as BitConverter is on this machine: total length, ASCII
        /// tag "ASER", assembly ID, type ID, major and minor version, then a 4-byte length and
        /// bytes for the exponent and for the modulus. A 3-byte exponent and 128-byte modulus give
        /// 16 + 4 + 3 + 4 + 128 = 155.
        /// </summary>
        private int Pack(ref byte[] buf, int pos)
        {
            byte[] intag = ASCIIEncoding.ASCII.GetBytes("ASER");
            byte[] exponent = m_Pubkey.Exponent;
            byte[] modulus = m_Pubkey.Modulus;
            int outlen = 16;  // pack length - 4, tag - 4, assyid - 4, type id - 2, version - 2
            outlen += 4;        // length of exponent
            outlen += exponent == null ? 0 : exponent.Length;
            outlen += 4;
            outlen += modulus == null ? 0 : modulus.Length;
            // A null buf is replaced by one sized for pos leading bytes plus the packed data; an
            // existing buffer is only checked for room.
            if (buf != null)
            {
                if (buf.Length < outlen + pos) throw new ApplicationException("Insufficient space in provided buffer to pack");
            }
            else
            {
                buf = new byte[outlen + pos];
            }

            // pack length
            Buffer.BlockCopy(BitConverter.GetBytes(outlen), 0, buf, pos, 4);
            // INTAG
            Buffer.BlockCopy(intag, 0, buf, pos + 4, 4);
            // assembly id
            Buffer.BlockCopy(BitConverter.GetBytes(i_AssemblyID), 0, buf, pos + 8, 4);
            // type ID
            Buffer.BlockCopy(BitConverter.GetBytes(i_TypeID), 0, buf, pos + 12, 2);
            buf[pos + 14] = i_MajorVer;
            buf[pos + 15] = i_MinorVer;

            int buflen = pos + 16;
            int tlen = 0;
            byte[] WriteZero = new byte[]  { 0, 0, 0, 0 };

            // A null component is written as a zero length with no bytes, which the unpacking
            // constructor turns back into null.
            if (exponent != null)
            { tlen = exponent.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(tlen), 0, buf, buflen, 4);
                buflen += 4;
                Buffer.BlockCopy(exponent, 0, buf, buflen, tlen);
                buflen += tlen;
            }
            else
            { Buffer.BlockCopy(WriteZero, 0, buf, buflen, 4);
                buflen += 4;
            }

            if (modulus != null)
            { tlen = modulus.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(tlen), 0, buf, buflen, 4);
                buflen += 4;
                Buffer.BlockCopy(modulus, 0, buf, buflen, tlen);
                buflen += tlen;
            }
            else
            { Buffer.BlockCopy(WriteZero, 0, buf, buflen, 4);
                buflen += 4;
            }

            // Returns the number of bytes written, not the end offset, so the caller must add pos
            // itself to find where the next item starts.
            return outlen;
        }

        /// <summary>
        /// Reads one packed key starting at iStartPos; all validation is done by the constructor it
        /// calls.
        /// </summary>
        public static RSAPubkey Unpack(byte[] ba, int iStartPos)
        { 
            return new RSAPubkey(ba, iStartPos);
        }

        /// <summary>
        /// Reverses Pack. It checks that a 16-byte header is present and that the IDs and major
        /// version match, then that the declared total length fits in serdata, before reading the
        /// exponent and modulus.
        /// </summary>
        public RSAPubkey(byte[] serdata, int pos)
        {  int sidx = pos;
            if (serdata.Length - pos < 16) throw new ApplicationException("Corrupt packed data");

            int totlen = BitConverter.ToInt32(serdata, pos);
            pos += 4;
            string intag = ASCIIEncoding.ASCII.GetString(serdata, pos, 4);
            pos += 4;
            uint assyid = BitConverter.ToUInt32(serdata, pos);
            pos += 4;
            ushort typeid = BitConverter.ToUInt16(serdata, pos);
            pos += 2;
            byte majorver = serdata[pos++];
            byte minorver = serdata[pos++];

            // The tag bytes are read but not compared, so only the numeric IDs and the major
            // version decide acceptance.
            if (assyid != i_AssemblyID || typeid != i_TypeID) throw new ApplicationException("Packaged type is wrong");
            if (majorver != i_MajorVer) throw new ApplicationException("Incompatible package version");

            // totlen is measured from the start of the item (sidx), matching the outlen that Pack
            // wrote there.
            if (serdata.Length >= (sidx + totlen))
            { int pklen = BitConverter.ToInt32(serdata, pos);
                pos += 4;

                // A length of zero or less leaves the component null, just as Pack writes zero for
                // a null array.
                if (pklen > 0)
                { m_Pubkey.Exponent = new byte[pklen];
                    Buffer.BlockCopy(serdata, pos, m_Pubkey.Exponent, 0, pklen);
                    pos += pklen;
                }
                else
                { m_Pubkey.Exponent = null;
                }

                pklen = BitConverter.ToInt32(serdata, pos);
                pos += 4;
                if (pklen > 0)
                { m_Pubkey.Modulus = new byte[pklen];
                    Buffer.BlockCopy(serdata, pos, m_Pubkey.Modulus, 0, pklen);
                    pos += pklen;
                }
                else
                { m_Pubkey.Modulus = null;
                }
            }
            else
            { throw new ApplicationException("Out of data while unpacking");
            }
        }

    }
}
