/*
 * Gives COM callers a keyed hasher that takes a hex-encoded key. Init creates HMACSHA1 or
 * MACTripleDES and sets the key decoded from hex. Hash turns the text into bytes, one per
 * character, computes the MAC and returns it as uppercase hex. CloseDown and Dispose clear the
 * algorithm, and Hash then throws until Init is called again.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.VisualBasic.CompilerServices;
using System.Runtime.InteropServices;

namespace Eltelix.DataSecurity {
    [Guid("AABCA919-69B6-4ec5-B764-94D7CAF481EA"), ComVisible(true)]
    public enum KeyedHashAlgorhithm {
        HMACSHA1,
        MACTripleDES,
    };

    [Guid("67D4ECA0-8977-4482-9D17-18B3FF7C27FD"), ComVisible(true)]
    public interface IBBKeyedHashProvider {
        void Init(KeyedHashAlgorhithm algorhithm, string key);
        string Hash(string value);
        void CloseDown();
    }

    [Guid("01881EC4-0EE5-4d35-AA4A-88E8B6D0882C"), ComVisible(true)]
    public sealed class KeyedHashProvider : IBBKeyedHashProvider, IDisposable
    {
        private KeyedHashAlgorithm _provider;
        
        public KeyedHashProvider() { }
        public void CloseDown()
        {
            Dispose();
        }

        public string Hash(string value)
        {
            if (_provider == null)
            {
                throw new Exception("Provider not initialized");
            }
            string result = "";
            // An empty input returns an empty string, not the MAC of zero bytes.
            if (value.Length > 0)
            {
                try	{
                    result = Common.Convert(_provider.ComputeHash(Common.Convert(value, false)), true);
                }
                catch (Exception ex)	{
                    throw ex;
                }
            }
            return result;
        }

        public void Init(KeyedHashAlgorhithm algorhithm, string key)
        {
            switch (algorhithm) {
                case KeyedHashAlgorhithm.HMACSHA1:
                    _provider = new HMACSHA1();
                    break;
                case KeyedHashAlgorhithm.MACTripleDES:
                    _provider = new MACTripleDES();
                    break;
            }
            _provider.Initialize();
            // The key is read as pairs of hex digits, so an odd-length key throws; for example,
            // "0A0B" sets the two-byte key {10, 11}.
            _provider.Key = Common.Convert(key, true);
        }

        public void Dispose() {
            if (_provider != null) {
                _provider.Clear();
            }
            _provider = null;
        }
    }
}
