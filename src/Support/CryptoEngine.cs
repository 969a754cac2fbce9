using System;
using System.Security.Cryptography;
using System.Text;

namespace App.Support
{
    /// <summary>
    /// String cipher of DataStore: AES with the key and vector hashed from the two strings given
    /// to Init. Cipher text travels as Base64 text.
    /// </summary>
    public class CryptoEngine
    {
        private byte[] m_Key;
        private byte[] m_Vector;
        private Aes m_Aes;
        private bool m_HadError;
        private string m_ErrorMessage = string.Empty;

        public bool HadError
        {
            get { return m_HadError; }
        }

        public string ErrorMessage
        {
            get { return m_ErrorMessage; }
        }

        public void Init(string key, string vector)
        {
            using (SHA256 sha = SHA256.Create())
                m_Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            using (MD5 md5 = MD5.Create())
                m_Vector = md5.ComputeHash(Encoding.UTF8.GetBytes(vector));
        }

        /// <summary>
        /// Makes the cipher for encrypting or decrypting; false with ErrorMessage when it can't.
        /// Each string gets a transform of its own, as one is not reset after its final block
        /// under Mono.
        /// </summary>
        public bool SetEncrypt(bool encrypt)
        {
            try
            {
                Close();
                m_Aes = Aes.Create();
                m_Aes.Key = m_Key;
                m_Aes.IV = m_Vector;
                return true;
            }
            catch (Exception e)
            {
                m_ErrorMessage = e.Message;
                return false;
            }
        }

        public string EncryptString(string data)
        {
            m_HadError = false;
            byte[] plain = Encoding.UTF8.GetBytes(data);
            using (ICryptoTransform transform = m_Aes.CreateEncryptor())
                return Convert.ToBase64String(transform.TransformFinalBlock(plain, 0, plain.Length));
        }

        /// <summary>
        /// On input that isn't cipher text of this key: HadError, ErrorMessage and an empty result.
        /// </summary>
        public string DecryptString(string data)
        {
            m_HadError = false;
            try
            {
                byte[] cipher = Convert.FromBase64String(data);
                using (ICryptoTransform transform = m_Aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(transform.TransformFinalBlock(cipher, 0, cipher.Length));
            }
            catch (Exception e)
            {
                m_HadError = true;
                m_ErrorMessage = e.Message;
                return string.Empty;
            }
        }

        public void Close()
        {
            if (m_Aes != null)
            {
                m_Aes.Dispose();
                m_Aes = null;
            }
        }
    }
}
