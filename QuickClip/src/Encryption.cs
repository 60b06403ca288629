/*
 * Encrypts and decrypts strings with Rijndael using a password and salt, and computes hex MD5
 * digests. Encrypt turns the text into UTF-16 bytes, encrypts them and returns Base64; Decrypt
 * reverses each step. Key and IV are both drawn from the same PasswordDeriveBytes stream, so
 * decryption needs the same password and salt that were used to encrypt. Connector uses the
 * product name as salt for item content and the parameterless instance for login hashing.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace QuickClip
{
    [ComVisible(true)]
    [Guid("63672cf4-76ce-4c43-a843-f99cfdf3d621")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public sealed class Encryption
    {

        #region Private Fields

        private string _salt = string.Empty;
        /// <summary>
        /// ISO 10126 padding is set on both encryptor and decryptor; with the default 16-byte
        /// block, 10 characters become 20 UTF-16 bytes, are padded to 32, and encode to 44 Base64
        /// characters.
        /// </summary>
        private PaddingMode _paddingmode = PaddingMode.ISO10126;

        #endregion

        #region Constructors

        public Encryption() { }

        public Encryption(string salt)
        {
            Salt = salt;
        }

        #endregion

        #region Properties

        public string Salt
        {
            get { return _salt; }
            set { _salt = value; }
        }

        private PaddingMode PaddingMode
        {
            get { return _paddingmode;  }
        }

        #endregion

        #region Encrypt

        /// <summary>
        /// Empty or null data returns "" without checking the password; otherwise a null or empty
        /// password throws ArgumentNullException.
        /// </summary>
        public string Encrypt(string data, string password)
        {
            if (string.IsNullOrEmpty(data)) return "";

            if (String.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password");
            }

            byte[] bytes = EncryptData(Encoding.Unicode.GetBytes(data), password);
            return Convert.ToBase64String(bytes);
        }

        #endregion

        #region Decrypt

        /// <summary>
        /// Mirrors Encrypt: Base64 decode, decrypt, then read the bytes as UTF-16; bad Base64 or a
        /// wrong password or salt throws.
        /// </summary>
        public string Decrypt(string data, string password)
        {
            if (string.IsNullOrEmpty(data)) return "";

            if (String.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password");
            }

            byte[] bytes = Convert.FromBase64String(data);
            byte[] results = DecryptData(bytes, password);
            return Encoding.Unicode.GetString(results);
        }

        #endregion

        #region EncryptData

        private byte[] EncryptData(byte[] data, string password)
        {
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, Encoding.UTF8.GetBytes(Salt));
            RijndaelManaged rjndl = new RijndaelManaged();
            rjndl.Padding = PaddingMode;

            // The first 16 derived bytes become the 128-bit key and the next 16 the IV;
            // DecryptData must request them in the same order.
            ICryptoTransform transform = rjndl.CreateEncryptor(pdb.GetBytes(16), pdb.GetBytes(16));
            using (MemoryStream memory = new MemoryStream())
            {
                using (CryptoStream stream = new CryptoStream(memory, transform, CryptoStreamMode.Write))
                {
                    stream.Write(data, 0, data.Length);
                    // FlushFinalBlock writes the padded final block, which must happen before
                    // ToArray or the last block would be lost.
                    stream.FlushFinalBlock();
                    return memory.ToArray();
                }
            }
        }

        #endregion

        #region DecryptData

        private byte[] DecryptData(byte[] data, string password)
        {
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, Encoding.UTF8.GetBytes(Salt));
            RijndaelManaged rjndl = new RijndaelManaged();
            rjndl.Padding = PaddingMode;

            ICryptoTransform transform = rjndl.CreateDecryptor(pdb.GetBytes(16), pdb.GetBytes(16));
            using (MemoryStream memory = new MemoryStream(data))
            {
                using (CryptoStream stream = new CryptoStream(memory, transform, CryptoStreamMode.Read))
                {
                    // The ciphertext length is an upper bound on the plaintext length, since
                    // decryption only removes padding.
                    byte[] results = new byte[data.Length];
                    // Read may return less than is left, so it is called until the stream ends.
                    int bytesRead = 0, chunk;
                    while ((chunk = stream.Read(results, bytesRead, results.Length - bytesRead)) > 0)
                    {
                        bytesRead += chunk;
                    }

                    // Trims the buffer to the bytes actually read, so the padding space left at
                    // the end is not decoded as text.
                    if (bytesRead < results.Length)
                    {
                        byte[] data2 = new byte[bytesRead];
                        System.Buffer.BlockCopy(results, 0, data2, 0, bytesRead);
                        return data2;
                    }
                    else
                    {
                        return results;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// The 16-byte hash becomes 32 lowercase hex characters; "x2" keeps leading zeros, so 0x0a
        /// is written as "0a".
        /// </summary>
        public string MD5(string value)
        {
            MD5CryptoServiceProvider xMD5 = new MD5CryptoServiceProvider();
            byte[] hash = xMD5.ComputeHash(Encoding.UTF8.GetBytes(value));
            StringBuilder xStr = new StringBuilder(32);
            for (int i=0; i<hash.Length; i++)
            {
              xStr.Append(hash[i].ToString("x2"));
            }
            return xStr.ToString();
        }
    }
}
