/*
 * COM-visible search-type codes, identified by the Guid attribute. Values are explicit up to
 * SEARCH_EVENT and leave out 1 to 3, 9, 10 and 14.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Eltelix.PIA.RE7.BBInterfaces
{
    [Guid("62F76716-3EA5-11D2-BCB1-00E0290E1347")]
    public enum bbSearchTypes
    {
        SEARCH_ALL = 0,
        SEARCH_CAMPAIGN = 4,
        SEARCH_FUND = 5,
        SEARCH_APPEAL = 6,
        SEARCH_GLACCOUNT = 7,
        SEARCH_GLPROJECT = 8,
        SEARCH_CONSTITUENT = 11,
        SEARCH_GIFT = 12,
        SEARCH_JOB = 13,
        SEARCH_EVENT = 15,
        /// <summary>
        /// Members without a value count on from 15: SEARCH_PROPOSAL is 16 and
        /// INCLUDE_NON_CONSTITUENTS is 37, so inserting a member shifts every later value.
        /// </summary>
        SEARCH_PROPOSAL,
        SEARCH_VOLUNTEER,
        SEARCH_PARTICIPANT,
        SEARCH_MEMBERSHIP,
        SEARCH_INDIVIDUAL,
        SEARCH_ORGANIZATION,
        SEARCH_ACTION,
        SEARCH_BATCH,
        SEARCH_BANK,
        SEARCH_RELATIONSHIPS,
        SEARCH_QUERY,
        SEARCH_EXPORT,
        SEARCH_QUEUE,
        SEARCH_PACKAGE,
        SEARCH_PARTICIPANTSEATING,
        SEARCH_REPORTHIERARCHY,
        SEARCH_PLEDGEENVELOPE,
        SEARCH_CPITEM,
        SEARCH_MESSAGE,
        SEARCH_SMSINBOUNDKEY,
        SEARCH_GIVINGSCORE,
        INCLUDE_NON_CONSTITUENTS
    }
}
