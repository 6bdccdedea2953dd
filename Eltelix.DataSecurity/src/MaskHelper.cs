using System;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.CompilerServices;

namespace Eltelix.DataSecurity {	

	[ComVisible(true), Guid("263D8AD0-ECAE-4ab7-8D6D-8BBB1F95276E")]
	public interface IBBMaskHelper {
		string Mask(string value, string maskCharacter, string maskExpression, int unmaskedCharacterCount, bool rightToLeft = false);
	}

	/// <summary>
	/// This class is essentially a wrapper for Regular Expressions, which we will use to generate secure masks.
	/// Should be really simple
	/// </summary>
	[Guid("C4D122DB-E7A5-415c-8B55-DE2747277323"), ComVisible(true)]
	public class MaskHelper : IBBMaskHelper	{

		private string _maskCharacter;
		private int _unmaskedCharacterCount;
		private int _matchCount;

		public MaskHelper() {
			_maskCharacter = "*";
			_unmaskedCharacterCount = 0;
			_matchCount = 0;
		}


		/// <summary>
		/// Empty input returns "" before the expression is compiled, so an invalid expression only
		/// throws for non-empty input.
		/// </summary>
		string IBBMaskHelper.Mask(string value, string maskCharacter, string maskExpression, int unmaskedCharacterCount, bool rightToLeft) {
			string result = "";
			if(value.Length > 0)	{
				_maskCharacter = maskCharacter;
				_unmaskedCharacterCount = unmaskedCharacterCount;
				// With RightToLeft, matches are taken from the end, so the kept matches are the
				// last ones: "1234567890", ".", 4 gives "******7890".
				Regex r = new Regex(maskExpression, RegexOptions.Singleline | (rightToLeft ? RegexOptions.RightToLeft : RegexOptions.None));
				// Reset per call. Because the count lives in fields, one instance must not run
				// Mask concurrently.
				_matchCount = 0;
				result = r.Replace(value, Replace);				
			}
			return result;
		}

		/// <summary>
		/// A pluggable replace function, for use in a RegEx replacement
		/// </summary>
		/// <param name="m">The match that we are attempting to apply a replacement to</param>
		/// <returns>A replaced string</returns>
		private string Replace(Match m)	{
			_matchCount++;	
			// The whole match becomes a single mask string, whatever the match's length.
			if(_matchCount > _unmaskedCharacterCount) return _maskCharacter;
			else return m.Value;
		}
	}
}
