/*
 * Turns address records into a multi-line postal string. Both record overloads feed the six-string
 * BuildAddress, which lays out the street block, then a combined city/state/zip line, then region,
 * then country, each on its own line. The extended-record path first joins up to three street
 * lines with BuildAddressBlock.
 */
using System;
using System.Text;
using BelraNor.RE7DataObjects.Contracts;
using clBLL.nUserManagement;

namespace BelraNor
{
    class AddressFormatter
    {
        public static String BuildAddress(IViewAddress address)
        {
            return BuildAddress(address.Block, address.City, address.State,
                address.Zipcode, address.Region, address.Country);
        }

        /// <summary>
        /// Prefers the short state code and falls back to province when that is null or whitespace.
        /// A blank province is then simply dropped by the six-string overload.
        /// </summary>
        public static String BuildAddress(AddressExtended address)
        {
            String state;
            if (String.IsNullOrWhiteSpace(address.state_short))
            {
                state = address.province;
            }
            else
            {
                state = address.state_short;
            }
            return BuildAddress(BuildAddressBlock(address),
                address.city, state, address.zip, address.region, address.country);
        }

        public static String BuildAddressBlock(AddressExtended address)
        {
            StringBuilder builder = new StringBuilder(100);
            if (String.IsNullOrWhiteSpace(address.addressline1) == false)
            {
                builder.Append(address.addressline1.Trim());
            }
            if (String.IsNullOrWhiteSpace(address.addressline2) == false)
            {
                if (builder.Length > 0) builder.AppendLine();
                builder.Append(address.addressline2.Trim());
            }
            if (String.IsNullOrWhiteSpace(address.addressline3) == false)
            {
                if (builder.Length > 0) builder.AppendLine();
                builder.Append(address.addressline3.Trim());
            }
            return builder.ToString();
        }

        /// <summary>
        /// Every part is trimmed, and null or whitespace parts are skipped along with their
        /// separators. Example: block "1 Main St", city " Oslo ", state "", zip "0150", region
        /// null, country "Norway" gives three lines: "1 Main St", "Oslo 0150", "Norway".
        /// </summary>
        public static String BuildAddress(String block, String city, String state, String zip, String region, String country)
        {
            StringBuilder builder = new StringBuilder(100);
            if (String.IsNullOrWhiteSpace(block) == false)
            {
                builder.Append(block.Trim());
            }
            // The shared city/state/zip line is opened only when at least one of the three is
            // present.
            if (String.IsNullOrWhiteSpace(city) == false || String.IsNullOrWhiteSpace(state) == false || String.IsNullOrWhiteSpace(zip) == false)
            {
                if (builder.Length > 0) builder.AppendLine();
                if (String.IsNullOrWhiteSpace(city) == false)
                {
                    builder.Append(city.Trim());
                }
                if (String.IsNullOrWhiteSpace(state) == false)
                {
                    if (String.IsNullOrWhiteSpace(city) == false) builder.Append(" ");
                    builder.Append(state.Trim());
                }
                if (String.IsNullOrWhiteSpace(zip) == false)
                {
                    // The space before zip is written only when city or state was written, so a
                    // zip on its own starts the line.
                    if (String.IsNullOrWhiteSpace(city) == false || String.IsNullOrWhiteSpace(state) == false)
                    {
                        builder.Append(" ");
                    }
                    builder.Append(zip.Trim());
                }
            }
            if (String.IsNullOrWhiteSpace(region) == false)
            {
                if (builder.Length > 0) builder.AppendLine();
                builder.Append(region.Trim());
            }
            if (String.IsNullOrWhiteSpace(country) == false)
            {
                if (builder.Length > 0) builder.AppendLine();
                builder.Append(country.Trim());
            }
            return builder.ToString();
        }
    }
}
