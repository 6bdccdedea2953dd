/*
 * Formats postal addresses as multi-line text. The two typed overloads pull fields from an address
 * object and pass them to the six-string `BuildAddress`, which does all the assembly. The block of
 * street lines comes first, then a combined city/state/zip line, then region, then country. Blank
 * or null parts are skipped, each kept part is trimmed, and a line break is added only between
 * parts that are present, so the result never starts or ends with a break.
 */
using ADODB;
using System;
using System.Text;

namespace BelraNor
{
    internal class AddressFormatter
    {
        /// <summary>
        /// Passes the view's fields to the string overload unchanged, so trimming and skipping
        /// blanks happen there.
        /// </summary>
        public static string BuildAddress(RE7DataObjects.Contracts.IViewAddress address)
        {
            return BuildAddress(address.Block, address.City, address.State, address.Zipcode, address.Region, address.Country);
        }

        /// <summary>
        /// Uses the short state when it has text and falls back to `province` otherwise. If both
        /// are blank, the state is left out of the city line.
        /// </summary>
        public static string BuildAddress(clBLL.nUserManagement.AddressExtended address)
        {
            string state;
            if (!String.IsNullOrWhiteSpace(address.state_short))
            {
                state = address.state_short;
            }
            else
            {
                state = address.province;
            }

            return BuildAddress(AddressFormatter.BuildAddressBlock(address), address.city, state, address.zip, address.region, address.country);
        }

        /// <summary>
        /// Joins the three street lines with `Environment.NewLine`, dropping blank ones. For
        /// example, line1 "  ", line2 " 12 Main St " and line3 "Apt 4" give "12 Main St" + newline
        /// + "Apt 4", with no leading break.
        /// </summary>
        public static string BuildAddressBlock(clBLL.nUserManagement.AddressExtended address)
        {
            StringBuilder block = new StringBuilder(100);

            if (!String.IsNullOrWhiteSpace(address.addressline1))
            {
                block.Append(address.addressline1.Trim());
            }

            if (!String.IsNullOrWhiteSpace(address.addressline2))
            {
                // The separator depends on the length of text already written, so a blank first
                // line does not leave an empty line at the top.
                if (block.Length > 0)
                {
                    block.AppendLine();
                }
                block.Append(address.addressline2.Trim());
            }

            if (!String.IsNullOrWhiteSpace(address.addressline3))
            {
                if (block.Length > 0)
                {
                    block.AppendLine();
                }
                block.Append(address.addressline3.Trim());
            }

            return block.ToString();
        }

        /// <summary>
        /// Every argument may be null or whitespace; if all are, the result is "". `block` is
        /// trimmed only at its ends, so line breaks inside it are kept.
        /// </summary>
        public static string BuildAddress(string block, string city, string state, string zip, string region, string country)
        {
            StringBuilder buildBlock = new StringBuilder(100);

            if (!String.IsNullOrWhiteSpace(block))
            {
                buildBlock.Append(block.Trim());
            }

            // Build the city, state & zip in the recommended format - https://www.melissa.com/v2/lookups/addressformat/
            if (!String.IsNullOrWhiteSpace(city) || !String.IsNullOrWhiteSpace(state) || !String.IsNullOrWhiteSpace(zip))
            {
                if (buildBlock.Length > 0)
                {
                    buildBlock.AppendLine();
                }

                if (!String.IsNullOrWhiteSpace(city))
                {
                    buildBlock.Append(city.Trim());
                }

                if (!String.IsNullOrWhiteSpace(state))
                {
                    if (!String.IsNullOrWhiteSpace(city))
                    {
                        buildBlock.Append(" ");
                    }
                    buildBlock.Append(state.Trim());
                }

                if (!String.IsNullOrWhiteSpace(zip))
                {
                    // A space goes before the zip when any earlier part of the line was written.
                    // For example, city blank, state "NY", zip "10001" gives "NY 10001".
                    if (!String.IsNullOrWhiteSpace(city) || !String.IsNullOrWhiteSpace(state))
                    {
                        buildBlock.Append(" ");
                    }
                    buildBlock.Append(zip.Trim());
                }
            }

            // Region and country each start a new line only when text already exists before them.
            if (!String.IsNullOrWhiteSpace(region))
            {
                if (buildBlock.Length > 0)
                {
                    buildBlock.AppendLine();
                }
                buildBlock.Append(region.Trim());
            }

            if (!String.IsNullOrWhiteSpace(country))
            {
                if (buildBlock.Length > 0)
                {
                    buildBlock.AppendLine();
                }
                buildBlock.Append(country.Trim());
            }

            return buildBlock.ToString();
        }
    }
}
