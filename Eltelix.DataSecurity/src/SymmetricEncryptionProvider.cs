/*
 * Wraps one of four .NET symmetric ciphers behind a COM-visible interface that encrypts and
 * decrypts strings. Init must run first: it creates the cipher, sets ISO10126 padding, fits a
 * fixed IV to the block size, and sets the key from Common.Convert. Encrypt and Decrypt each
 * create their transform on first use, cache it in a field, and pass the data through a
 * CryptoStream over a MemoryStream. CloseDown and Dispose release the transforms and clear the
 * cipher, after which both calls throw until Init runs again.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.IO;
using System.Runtime.InteropServices;

namespace Eltelix.DataSecurity {
    
    /// <summary>
    /// Available symmetric algorhithms the provider can use
    /// </summary>
    [Guid("9FFE0367-9CD4-4e36-9488-2A232D504DD8"), ComVisible(true)]
    public enum SymmetricEncryptionAlgorhithm
    {
        DES,
        RC2,
        Rijndael,
        TripleDES
    }


    /// <summary>
    /// A simple interface to expose the symmetric encrypion provider
    /// </summary>
    [Guid("2DCEBCA3-30B9-4ca8-9A14-CA4D853ECA7B"), ComVisible(true)]
    public interface IBBSymmetricEncryptionProvider
    {
        /// <param name="algorhithm">One of the symmetric algorithms supported by this provider</param>
        /// <param name="key">The secret key that is used to encrypt the data</param>
        void Init(SymmetricEncryptionAlgorhithm algorhithm, string key);
        string Encrypt(string value);
        string Decrypt(string value);
        void CloseDown();
    }

    /// <summary>
    /// Creates encryption from an underlying symmetric encryption algorithm provider.
    /// 
    /// <p>This implementation sets Rijndael's block size to 128 and key size to 256; the other algorithms keep their own block size,
    /// and the initialization vector is cut to it. This is because block size/key size are not currently custimizable.</p>
    /// </summary>
    [Guid("F190FA40-38AF-4ab6-A700-245000EB853B"), ComVisible(true)]
    public sealed class SymmetricEncryptionProvider : IBBSymmetricEncryptionProvider, IDisposable
    {

        /// <summary>
        /// Null until Init runs and again after Dispose; Encrypt and Decrypt check it before doing
        /// anything else.
        /// </summary>
        SymmetricAlgorithm _provider;
        /// <summary>
        /// Each is created from the provider's key and IV on its first use and then reused by every
        /// later call until Dispose.
        /// </summary>
        ICryptoTransform _encryptor, _decryptor;

        public SymmetricEncryptionProvider()    {
        }
        /// <summary>
        /// Exposes Dispose through the interface.
        /// </summary>
        void IBBSymmetricEncryptionProvider.CloseDown()  {
            ((IDisposable)this).Dispose();
        }
        string IBBSymmetricEncryptionProvider.Decrypt(string value) {
            if(_provider == null) throw new Exception("Provider not initialized");
            string result = "";
            // An empty input returns an empty string without touching the cipher; a null input
            // throws when Length is read.
            if(value.Length > 0) {
                if(_decryptor == null) _decryptor = _provider.CreateDecryptor();
                CryptoStream cs = null;
                Exception caughtException = null;
                MemoryStream ms = null;
                try	{
                    ms = new MemoryStream(Common.Convert(value, true));
                    cs = new CryptoStream(ms, _decryptor, CryptoStreamMode.Read);
					// The buffer size comes from the input length: 32 characters gives Round(15)+1
					// = 16 bytes, and because Math.Round rounds halves to even, 33 gives
					// Round(15.5) = 16, then 17. A single Read fills it, and the array is then
					// trimmed to the bytes that Read returned.
					byte[] b = new byte[(int)Math.Round(value.Length / 2d - 1d) + 1];
                    int bytesRead = cs.Read(b, 0, b.Length);
                    Array.Resize(ref b, bytesRead);
                    result = Common.Convert(b, false);
                }
                catch (Exception ex) {
                    // The exception is held here so that finally can close both streams before it
                    // is rethrown below.
                    caughtException = ex;
                }
                finally {
                    if(cs != null) cs.Close();
                    if(ms != null) ms.Close();
                }
                if(caughtException != null) throw caughtException;
            }
            return result;
        }

        string IBBSymmetricEncryptionProvider.Encrypt(string value)        {
            if(_provider == null)  throw new Exception("Provider not initialized");
            string result = "";
            if(value.Length > 0) {
                if(_encryptor == null) _encryptor = _provider.CreateEncryptor();
                CryptoStream cs = null;
                Exception caughtException = null;
                MemoryStream ms = null;
                try	{
                    ms = new MemoryStream();
                    cs = new CryptoStream(ms, this._encryptor, CryptoStreamMode.Write);
                    byte[] b = Common.Convert(value, false);
                    cs.Write(b, 0, b.Length);
                    // This writes the last padded block. Without it, ms would lack that block and
                    // ToArray would return short ciphertext.
                    cs.FlushFinalBlock();
                    result = Common.Convert(ms.ToArray(), true);
                }
                catch(Exception ex) {
                    caughtException = ex;
                }
                finally {
                    cs.Close();
                    ms.Close();
                }
                if(caughtException != null) throw caughtException;
            }
            return result;
        }

        void IBBSymmetricEncryptionProvider.Init(SymmetricEncryptionAlgorhithm algorhithm, string key){
            switch(algorhithm) {
                case SymmetricEncryptionAlgorhithm.DES:
                    _provider = new DESCryptoServiceProvider();
                    break;
                case SymmetricEncryptionAlgorhithm.RC2:
                    _provider = new RC2CryptoServiceProvider();
                    break;
                case SymmetricEncryptionAlgorhithm.Rijndael:
                    _provider = new RijndaelManaged();
                    // Only Rijndael has its sizes set here; DES, RC2 and TripleDES keep their
                    // default block size.
                    _provider.BlockSize = 128;
                    _provider.KeySize = 256;
                    break;
                case SymmetricEncryptionAlgorhithm.TripleDES:
                    _provider = new TripleDESCryptoServiceProvider();
                    break;
            }
            _provider.Padding = PaddingMode.ISO10126;
            byte[] iv = InitializationVector();
            // Cuts or zero-extends the fixed IV to one block: 16 bytes for Rijndael at 128 bits,
            // and 8 bytes for the 64-bit block of the other three.
            Array.Resize(ref iv, _provider.BlockSize / 8);
            _provider.IV = iv;
            // The key is converted with true, the same mode that Decrypt uses for its input and
            // Encrypt for its output.
            _provider.Key = Common.Convert(key, true);
        }

        void IDisposable.Dispose() {
            if (_encryptor != null) _encryptor.Dispose();
            _encryptor = null;
            if (_decryptor != null) _decryptor.Dispose();
            _decryptor = null;
            // Nulling the fields after disposing or clearing them makes later Encrypt or Decrypt
            // calls throw until Init is called again.
            if (_provider != null) _provider.Clear();
            _provider = null;
        }

        /// <summary>
        /// Builds the IV from two fixed character arrays: the second array reversed, followed by
        /// the first, then converted with false, the same mode used for plaintext.
        /// </summary>
        private byte[] InitializationVector() {
			char[] s = new char[] {'D','E','R','_','I','V','1','6'};
			char[] r = new char[] { 'L', 'O', 'H', 'E', 'C', 'A', 'L', 'P' };
            return Common.Convert(Strings.StrReverse(new String(r)) + 
                new String(s), false);
        }
    }
}
