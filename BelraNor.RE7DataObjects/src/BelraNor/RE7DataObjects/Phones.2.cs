/*
 * Wraps the phones API collection as IPhone objects. Every Add, index read and enumeration builds
 * a fresh Phone wrapper, so two reads of the same record do not share cached fields. Remove only
 * marks a phone inactive, while ForceRemove deletes the underlying record. The static helpers use
 * both kinds of removal: one drops duplicate numbers, and the other keeps a single unlocked phone
 * per type in line with a new value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
    public class Phones : IPhones
    {
        private IBBPhonesAPI _phones;

        private IBBSessionContext SessionContext { get; set; }

        internal Phones(IBBPhonesAPI phones, IBBSessionContext sessionContext)
        {
            _phones = phones;
            SessionContext = sessionContext;
        }

        public IPhone Add()
        {
            // Each call creates a new underlying record and wraps it.
            return new Phone(_phones.Add(), SessionContext);
        }
        /// <summary>
        /// Soft removal: the record stays and is flagged Inactive. An IPhone that is not a Phone
        /// throws InvalidCastException.
        /// </summary>
        public void Remove(IPhone phone)
        {
            ((Phone)phone).Inactive = true;
        }
        public void ForceRemove(IPhone phone)
        {
            // A phone that does not derive from DataObjectBase is skipped without notice.
            var dataObject = phone as DataObjectBase;
            if (dataObject != null)
            {
                _phones.Remove(dataObject.DataObject);
            }
        }
        public IPhone this[int index]
        {
            get { return new Phone(_phones.Item(index), SessionContext); }
        }
        public IEnumerator<IPhone> GetEnumerator()
        {
            return new PhonesEnumerator(_phones, SessionContext);
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // Method removes duplicate Phones.  Because Phones are stored in the underlying database with different formats within the same type depending on how
        // they were added (e.g. 555-555-5555 and (555) 555-5555 or 5555555555) we have to strip the formatting characters of phone number types when comparing.
        public static void RemoveDuplicatePhones(IPhones phones, IBBSessionContext sessionContext)
        {
            // A null session gives an empty type list, so numbers are only uppercased and never
            // stripped of formatting.
            List<string> phoneNumberTypes = sessionContext == null ? new List<string>() : CodeTableServer.GetCodeTableServer(ECodeTableNumbers.tbnumPhoneTypes, sessionContext).PhoneNumberTypes;
            // Locked phones are left out entirely. For a listed type, "(555) 555-5555" and
            // "555-555-5555" both become "5555555555" and fall into one group. Null or empty
            // numbers all group together.
            var phoneGrouping = phones.Where(r => !r.Locked).GroupBy(r => new { r.Type, Number = StripNumber(r.Number, r.Type, phoneNumberTypes) });
            foreach (var phoneGroup in phoneGrouping)
            {
                int groupCount = phoneGroup.Count();
                if (groupCount > 1)
                {
                    // False sorts before true, so an active phone comes first when one exists. The
                    // first phone is kept and the rest are deleted.
                    var trimmedPhoneGroup = phoneGroup.OrderBy(r => r.Inactive).ToList();
                    for (int i = 1; i < groupCount; i++)
                    {
                        phones.ForceRemove(trimmedPhoneGroup[i]);
                    }
                }
            }
        }

        private static string StripNumber(string number, string type, List<string> phoneNumberTypes)
        {
            if (string.IsNullOrEmpty(number))
            {
                return null;
            }

            number = number.ToUpper(CultureInfo.CurrentCulture);
            if (phoneNumberTypes.Contains(type))
            {
                // Only parentheses, hyphens and spaces are removed, so "555.555.5555" stays
                // distinct.
                number = number.Replace("(", string.Empty).Replace(")", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);
            }
            return number;
        }

        public static IPhone UpdatePhoneByType(IPhones phones, List<IPhone> phoneList, string phoneType, string phoneValue)
        {
            // Types are compared without regard to case. An unlocked and a locked active phone of
            // the type are found separately.
            var activePhone = phoneList.FirstOrDefault(p => !p.Inactive && string.Equals(p.Type, phoneType, StringComparison.CurrentCultureIgnoreCase) && !p.Locked);
            var indicatedPhone = phoneList.FirstOrDefault(p => !p.Inactive && string.Equals(p.Type, phoneType, StringComparison.CurrentCultureIgnoreCase) && p.Locked);

            // An empty value soft-removes the unlocked phone. Otherwise, if a locked phone already
            // holds the exact value, the unlocked copy is removed. In every other case the
            // unlocked phone is created if needed and set to the value with DoNotShare.
            if (!string.IsNullOrEmpty(phoneValue))
            {
                if (indicatedPhone == null)
                {
                    if (activePhone == null)
                    {
                        activePhone = phones.Add();
                        activePhone.Type = phoneType;
                    }
                    activePhone.Number = phoneValue;
                    activePhone.ShareStatus = PhoneShareStatus.DoNotShare;

                }
                else if (indicatedPhone.Number == phoneValue)
                {
                    // The returned phone is this now-inactive one, or null if there was none.
                    if (activePhone != null)
                    {
                        phones.Remove(activePhone);
                    }
                }
                else
                {
                    if (activePhone == null)
                    {
                        activePhone = phones.Add();
                        activePhone.Type = phoneType;
                    }
                    activePhone.Number = phoneValue;
                    activePhone.ShareStatus = PhoneShareStatus.DoNotShare;
                }
            }
            else
            {
                if (activePhone != null) phones.Remove(activePhone);
            }
            // May be null, or a phone that was just marked inactive.
            return activePhone;
        }
    }
    /// <summary>
    /// The base enumerator walks the collection, and this override wraps each record in a new Phone
    /// that shares the session context.
    /// </summary>
    internal class PhonesEnumerator : UICollectionEnumerator<Phone>
    {
        internal PhonesEnumerator(IBBUICollection uiCollection, IBBSessionContext sessionContext):base(uiCollection, sessionContext)
        {
        }
        protected override Phone CreateObjectWrapper(IBBDataObject dataObject)
        {
            return new Phone(dataObject, SessionContext);
        }
    }
}
