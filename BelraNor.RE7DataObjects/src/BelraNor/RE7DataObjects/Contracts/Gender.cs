/*
 * Gender stored in one byte; Other is zero, the default value.
 */
namespace BelraNor.RE7DataObjects.Contracts
{
    public enum Gender : byte
    {
        Other,
        Male,
        Female,
        Unknown,
        NonBinary
    }
}
