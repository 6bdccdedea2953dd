/*
 * Lists the phone entry kinds, valued 1 through 5; no member has 0, the default enum value.
 */
namespace Eltelix.PIA.RE7.BBInterfaces
{
	[System.Runtime.InteropServices.GuidAttribute("1744D7CB-C04C-11D2-BD15-00E0290E1347")]
	public enum EST_PhoneType
	{
		staticentryPhoneTypeTelephoneNumber = 1,
		staticentryPhoneTypeFaxNumber = 2,
		staticentryPhoneTypeEmailAddress = 3,
		staticentryPhoneTypeWebAddressUrl = 4,
		staticentryPhoneTypeOther = 5,
		/// <summary>
		/// Has the same value as staticentryPhoneTypeEmailAddress, so the two names compare as
		/// equal.
		/// </summary>
		staticentryPhontFormatEmailAddress = 3,
	}
}
