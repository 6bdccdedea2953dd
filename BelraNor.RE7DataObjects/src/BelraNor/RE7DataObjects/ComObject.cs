using System.Runtime.InteropServices;

namespace BelraNor.RE7DataObjects
{
    /// <summary>
    /// Releases the COM reference of a host object. An object the host handed over as a managed
    /// object holds no such reference and is left to the garbage collector.
    /// </summary>
    public static class ComObject
    {
        public static void Release(object hostObject)
        {
            if (hostObject != null && Marshal.IsComObject(hostObject))
            {
                Marshal.ReleaseComObject(hostObject);
            }
        }
    }
}
