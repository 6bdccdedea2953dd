/*
 * Defines the phone format choices: None as 0 and eleven masks, Mask1 through Mask11, each valued
 * by its own number.
 */
namespace Eltelix.PIA.RE7.BBInterfaces
{
	[System.Runtime.InteropServices.GuidAttribute("1744D7CC-C04C-11D2-BD15-00E0290E1347")]
	public enum EST_PhoneFormat
	{
		/// <summary>
		/// Zero is the default for any enum field, so an unset format reads as None.
		/// </summary>
		staticentryPhoneFormatNone = 0,
		staticentryPhoneFormatMask1 = 1,
		staticentryPhoneFormatMask2 = 2,
		staticentryPhoneFormatMask3 = 3,
		staticentryPhoneFormatMask4 = 4,
		staticentryPhoneFormatMask5 = 5,
		staticentryPhoneFormatMask6 = 6,
		staticentryPhoneFormatMask7 = 7,
		staticentryPhoneFormatMask8 = 8,
		staticentryPhoneFormatMask9 = 9,
		staticentryPhoneFormatMask10 = 10,
		staticentryPhoneFormatMask11 = 11,
	}
}
