/*
 * Gives COM callers an unkeyed hasher that turns a string into an uppercase hex digest. Init must
 * run first to create the chosen framework algorithm. Hash then turns the text into bytes, one per
 * character, through Common.Convert, hashes them and hex-encodes the result. CloseDown, or
 * Dispose, clears and drops the algorithm, and after that Hash throws until Init runs again.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.VisualBasic.CompilerServices;
using System.Runtime.InteropServices;

namespace Eltelix.DataSecurity
{
    /// <summary>
    /// Hash algorhithms that are available to the hasher
    /// </summary>
    [Guid("7A60411C-DA21-49f9-969F-3FB45049441D"), ComVisible(true)]
    public enum HashAlgorhithm
    {
        MD5,
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }

    /// <summary>
    /// Creates hashes using the specified framework hashing algorhithm
    /// </summary>
    [Guid("7BD83315-E239-4564-8E1C-5E96D9E76E84"), ComVisible(true)]
    public interface IBBHashProvider	{
        void Init(HashAlgorhithm algorhithm);
        string Hash(string value);
        void CloseDown();
    }

    /// <summary>
    /// Creates hashes using the specified framework hashing algorhithm
    /// </summary>
    [Guid("F7D6FC6F-7F79-4ccc-825B-B7A929D5CE3C"), ComVisible(true)]
    public sealed class HashProvider : IBBHashProvider, IDisposable
    {
        /// <summary>
        /// Null until Init runs and again after Dispose; Hash checks it to catch calls made before
        /// Init.
        /// </summary>
        HashAlgorithm _provider;

        public HashProvider() { }
        void IBBHashProvider.Init(HashAlgorhithm algorhithm)
        {
            switch (algorhithm)
            {
                case HashAlgorhithm.MD5:
                    _provider = new MD5CryptoServiceProvider();
                    break;
                case HashAlgorhithm.SHA1:
                    _provider = new SHA1Managed();
                    break;
                case HashAlgorhithm.SHA256:
                    _provider = new SHA256Managed();
                    break;
                case HashAlgorhithm.SHA384:
                    _provider = new SHA384Managed();
                    break;
                case HashAlgorhithm.SHA512:
                    _provider = new SHA512Managed();
                    break;
            }
            // Runs on whichever algorithm the switch just assigned; each of the five enum members
            // creates a new instance, replacing any earlier one.
            _provider.Initialize();
        }
        void IBBHashProvider.CloseDown()
        {
            ((IDisposable)this).Dispose();
        }
        string IBBHashProvider.Hash(string value)
        {
            if (_provider == null)
            {
                throw new Exception("Provider not initialized");
            }
            string result = "";
            // An empty input returns an empty string rather than the digest of zero bytes.
            if (value.Length > 0)
            {
                try {
                    // The digest comes back as two hex digits per byte; for example, SHA256's 32
                    // bytes give 64 characters.
                    result = Common.Convert(_provider.ComputeHash(Common.Convert(value, false)), true);
                }
                catch (Exception ex) {
                    throw ex;
                }
            }
            return result;
        }

        void IDisposable.Dispose() {
            if (_provider != null) {
                // Clear releases the algorithm's resources; setting the field to null then makes
                // later Hash calls throw "Provider not initialized".
                _provider.Clear();
            }
            _provider = null;
        }
    }
}
