/*
 * Creates a COM object from a ProgID through the session context, which must also implement
 * IBBCOMRoomate.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;
using Eltelix.PIA.RE7.BBInterfaces;
using System.Web.Services;

namespace BelraNor
{
    internal class PluginHelper
    {
        public static object CreateInSameApartment(IBBSessionContext sc, string progId)
        {
            // The direct cast throws InvalidCastException when sc lacks that interface; a null sc
            // gets past the cast and fails on the next call.
            IBBCOMRoomate roomProvider = (IBBCOMRoomate)sc;
            return roomProvider.CreateObjectInSameApartment(progId);
        }
    }
}
