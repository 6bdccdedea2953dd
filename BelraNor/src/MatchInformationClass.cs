/*
 * Explicit values 0 through 4 classify kinds of record information.
 */
namespace BelraNor
{
    internal enum MatchInformationClass
    {
        Bio = 0x00,
        Address = 0x01,
        PhoneOrEmail = 0x02,
        Education = 0x03,
        Organization = 0x04,
    }
}
