/*
 * Fixed type-name strings that label addresses, phones, email and web entries on a record. Some
 * text repeats across groups: "Home" is both an address type and a phone type. The business phone
 * uses "Business/College", like the business-college address, and not the plain "Business" address
 * name.
 */
namespace BelraNor.RE7DataObjects
{
    public static class ContactInfoConstants
    {
        public const string HomeAddressTypeName = "Home";
        public const string Home2AddressTypeName = "Home 2";
        public const string BusinessCollegeAddressTypeName = "Business/College";
        public const string BusinessAddressTypeName = "Business";
        public const string SummerAddressTypeName = "Summer";
        public const string WinterAddressTypeName = "Winter";
        public const string HomePhoneTypeName = "Home";
        /// <summary>
        /// Same text as BusinessCollegeAddressTypeName, so a match on this string cannot tell which
        /// of the two constants was meant.
        /// </summary>
        public const string BusinessPhoneTypeName = "Business/College";
        public const string WirelessPhoneTypeName = "Wireless";
        public const string Home2PhoneTypeName = "Home 2";
        public const string DormPhoneTypeName = "Dorm";
        public const string HomeFaxPhoneTypeName = "Home Fax";
        public const string BusinessFaxPhoneTypeName = "Business Fax";
        public const string SummerPhoneTypeName = "Summer";
        public const string WinterPhoneTypeName = "Winter";
        public const string EmailTypeName = "Email";
        public const string WebAddressTypeName = "Web address";
        public const string CCEmailTypeName = "CC Email";
    }
}
