/*
 * Collects record IDs that might belong to the same person as a synced user. It looks up records
 * sharing the user's last name, each hyphen-separated part of it, or the maiden name. In fallback
 * mode it also uses the first name, the nickname and the first spouse's last name. Each distinct
 * name goes to SQLHelper only once per instance. Results are kept in two dictionaries, one for
 * last-name queries and one for first-name queries, that compare keys case-insensitively under the
 * current culture. All IDs are gathered into one list and returned without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltelix.PIA.RE7.BBInterfaces;
using clBLL.nSync;
using BelraNor.RE7DataObjects;

namespace BelraNor
{
    /// <summary>
    /// Cache of potential match lists for performance.
    /// </summary>
    internal class PotentialMatchCache
    {
        /// <summary>
        /// The session context to work with.
        /// </summary>
        private IBBSessionContext sessionContext;

        /// <summary>
        /// Cache of potential match lists, keyed by lastname.
        /// </summary>
        private Dictionary<string,List<int>> lastNameSearchCache = new Dictionary<string,List<int>>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Cache of potential match lists, keyed by firstname.
        /// </summary>
        private Dictionary<string, List<int>> firstNameSearchCache = new Dictionary<string, List<int>>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Initializes a new PotentialMatchCache object.
        /// </summary>
        /// <param name="sessionContext">Context of the current session.</param>
        public PotentialMatchCache(IBBSessionContext sessionContext)
        {
            // The context is stored for every later lookup. The caches start empty, and entries
            // stay for the life of this object.
            this.sessionContext = sessionContext;
        }

        /// <summary>
        /// Gets a list of potential matches.
        /// </summary>
        /// <param name="user">User being potentially matched.</param>
        /// <param name="fallbackMode">True to run in fallback mode to consider first names and spouse lastname. False to stick to strict lastname mode.</param>
        /// <returns>List of record IDs for potential matches.</returns>
        public virtual IEnumerable<int> GetPotentialMatches(UserExtendedSync user, bool fallbackMode = false)
        {
            // A null user yields an empty sequence.
            List<int> potentialMatches = new List<int>();

            if (user != null)
            {
                List<int> lastNameList = null;
                List<int> maidenNameList = null;
                if (!String.IsNullOrWhiteSpace(user.lastname))
                {
                    // Whatever the lookup returns, null included, is cached, so a name is queried
                    // only once; "Smith" and "SMITH" share one entry.
                    if (!lastNameSearchCache.TryGetValue(user.lastname, out lastNameList))
                    {
                        lastNameList = SQLHelper.FindRecordsByLastName(sessionContext, user.lastname);
                        lastNameSearchCache.Add(user.lastname, lastNameList);
                    }

                    if (lastNameList != null)
                    {
                        potentialMatches.AddRange(lastNameList);
                    }

                    // If lastname has the dash, split into first half and second half, and search specifically for that.
                    lastNameList = null;
                    // For "Smith-Jones" this also queries "Smith" and "Jones". A name without a
                    // hyphen splits into itself, which is already cached, so its IDs are added
                    // again.
                    foreach (string splitName in user.lastname.Split(new char[] { '-' }))
                    {
                        // Empty parts, as from "Smith-" or a doubled hyphen, are skipped and add
                        // nothing, because the list stays null.
                        if (!String.IsNullOrWhiteSpace(splitName)) {
                                
                            if (!lastNameSearchCache.TryGetValue(splitName, out lastNameList))
                            {
                                lastNameList = SQLHelper.FindRecordsByLastName(sessionContext, splitName);
                                lastNameSearchCache.Add(splitName, lastNameList);
                            }    
                        }
                            

                        if (lastNameList != null)
                        {
                            potentialMatches.AddRange(lastNameList);
                        }
                        // Reset so that a skipped part cannot re-add the previous part's IDs.
                        lastNameList = null;
                    }
                }

                // Looks up the full last name again, which the cache serves; the repeated IDs are
                // removed by the final Distinct.
                if (!String.IsNullOrWhiteSpace(user.lastname))
                {
                    if (!lastNameSearchCache.TryGetValue(user.lastname, out lastNameList))
                    {
                        lastNameList = SQLHelper.FindRecordsByLastName(sessionContext, user.lastname);
                        lastNameSearchCache.Add(user.lastname, lastNameList);
                    }
                }

                if (lastNameList != null)
                {
                    potentialMatches.AddRange(lastNameList);
                }

                // The maiden name is searched as a last name and shares that cache.
                if (!String.IsNullOrWhiteSpace(user.maidenname))
                {
                    if (!lastNameSearchCache.TryGetValue(user.maidenname, out maidenNameList))
                    {
                        maidenNameList = SQLHelper.FindRecordsByLastName(sessionContext, user.maidenname);
                        lastNameSearchCache.Add(user.maidenname, maidenNameList);
                    }
                }

                if (maidenNameList != null)
                {
                    potentialMatches.AddRange(maidenNameList);
                }

                // Only fallback mode widens the search beyond surnames.
                if (fallbackMode)
                {
                    GetFallbackMatches(user, potentialMatches);
                }
            }

            // Distinct keeps the first occurrence of each ID in the order added, and it is
            // evaluated lazily over the list.
            return potentialMatches.Distinct();
        }

        private void GetFallbackMatches(UserExtendedSync user, List<int> results)
        {
            List<int> firstNameList = null;
            List<int> nickNameList = null;
            List<int> spouseLastNameList = null;

            if (!String.IsNullOrWhiteSpace(user.firstname))
            {
                // First name and nickname share one first-name cache, so a nickname equal to
                // another user's first name reuses that query.
                if (!firstNameSearchCache.TryGetValue(user.firstname, out firstNameList))
                {
                    firstNameList = SQLHelper.FindRecordsByFirstName(sessionContext, user.firstname);
                    firstNameSearchCache.Add(user.firstname, firstNameList);
                }

                if (firstNameList != null)
                {
                    results.AddRange(firstNameList);
                }
            }

            if (!String.IsNullOrWhiteSpace(user.nickname))
            {
                if (!firstNameSearchCache.TryGetValue(user.nickname, out nickNameList))
                {
                    nickNameList = SQLHelper.FindRecordsByFirstName(sessionContext, user.nickname);
                    firstNameSearchCache.Add(user.nickname, nickNameList);
                }

                if (nickNameList != null)
                {
                    results.AddRange(nickNameList);
                }
            }

            // Only the first relationship for which IsSpouse returns true is used.
            var spouse = user.RelationshipList.Where(q => q.IsSpouse()).FirstOrDefault();
            if(spouse != null)
            {
                var spouseLastName = spouse.Lastname;
                // A blank spouse last name is skipped. A name already cached is read through
                // TryGetValue, and a new one is queried and cached.
                if (!String.IsNullOrWhiteSpace(spouseLastName) && !lastNameSearchCache.TryGetValue(spouseLastName, out spouseLastNameList))
                {
                    spouseLastNameList = SQLHelper.FindRecordsByLastName(sessionContext, spouseLastName);
                    lastNameSearchCache.Add(spouseLastName, spouseLastNameList);
                }

                if (spouseLastNameList != null)
                {
                    results.AddRange(spouseLastNameList);
                }
            }
        }
    }
}
