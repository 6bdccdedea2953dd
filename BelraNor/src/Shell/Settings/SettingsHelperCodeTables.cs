using System;
using System.Collections.Generic;
using System.Linq;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects;

namespace BelraNor.Shell.Settings
{
    public static partial class SettingsHelper
    {
        /// <summary>
        /// The entries of a host code table, by long description, in order.
        /// </summary>
        public static IEnumerable<String> GetCodeTableEntries(ECodeTableNumbers tableNumber)
        {
            return CodeTableServer.GetCodeTableServer(tableNumber, PluginMain.SessionContext).LongDescriptions.Keys.OrderBy(k => k).ToList();
        }
    }
}
