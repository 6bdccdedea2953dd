/*
 * Numbered version-information selectors exposed for COM under a fixed GUID; the members count up
 * from 1 to 8.
 */
using System;
using System.Runtime.InteropServices;

namespace Eltelix.PIA.RE7.BBInterfaces
{
    [Guid("8D4D9691-DA6D-11D3-BDEE-00C04F20D2DD")]
    public enum BBVersionInfo
    {
        BBVI_API_PRODUCT_VERSION = 1,
        BBVI_API_PRODUCT_BUILD,
        BBVI_OS_PLATFORMID,
        BBVI_OS_MAJOR,
        BBVI_OS_MINOR,
        BBVI_OS_BUILD,
        BBVI_API_PRODUCT_PATCH,
        BBVI_MF_DATABASE
    }
}
