/*
 * Gives COM callers random strings. GenerateString fills the requested number of bytes from the
 * cryptographic generator created in the constructor, then maps each byte to one character with
 * Common.Convert.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.CompilerServices;

namespace Eltelix.DataSecurity {

    [ComVisible(true), Guid("D16998D0-FACB-40ae-BBE8-46105C277AB6")]
    public interface IBBRandomnessProvider
    {
        string GenerateString(int length);
    }
    
    /// <summary>
    /// Provides cryptographically secure random bytes
    /// </summary>
    public class RandomnessProvider : IBBRandomnessProvider
    {
        RNGCryptoServiceProvider _provider;

        public RandomnessProvider()	{
            _provider = new RNGCryptoServiceProvider();
        }
        
        string IBBRandomnessProvider.GenerateString(int length)
        {
            string result;
            // A length of 0 gives an empty string, and a negative length throws when the array is
            // allocated.
            byte[] bytes = new byte[length];
            try	{
                _provider.GetBytes(bytes);
                result = Common.Convert(bytes, false);
            }
            catch (Exception ex) {
                throw ex;
            }
            return result;
        }
    }
}
