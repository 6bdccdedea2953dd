/*
 * Wraps the platform phones API as an enumerable collection of Phone objects and adds two static
 * maintenance routines. The indexer, Add and enumeration each build a new Phone wrapper, so two
 * reads of the same index give separate objects with separate caches. Remove only flags a phone
 * inactive, while ForceRemove deletes the record through the API. UpdatePhoneByType sets the
 * number for one phone type and leaves locked records unchanged. RemoveDuplicatePhones
 * force-removes all but one unlocked phone per type and normalized number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelraNor.RE7DataObjects.Contracts;
using Eltelix.PIA.RE7.BBInterfaces;
using System.Globalization;

namespace BelraNor.RE7DataObjects
{
    public class Phones : IPhones
    {
        private IBBPhonesAPI _phones;

        internal Phones(IBBPhonesAPI phones, IBBSessionContext sessionContext)
        {
            _phones = phones;
            SessionContext = sessionContext;
        }

        private IBBSessionContext SessionContext { get; set; }

        public IPhone Add()
        {
            return new Phone((IBBDataObject)_phones.Add(), SessionContext);
        }

        /// <summary>
        /// This is a soft delete: the record stays and is flagged inactive. Passing an IPhone that
        /// is not a Phone throws InvalidCastException.
        /// </summary>
        public void Remove(IPhone phone)
        {
            ((Phone)phone).Inactive = true;
        }

        public void ForceRemove(IPhone phone)
        {
            // An IPhone that does not derive from DataObjectBase is ignored silently.
            DataObjectBase phoneBase = phone as DataObjectBase;
            if (phoneBase != null)
            {
                _phones.Remove(phoneBase.DataObject);
            }
        }

        public IPhone this[int index]
        {
            get
            {
                return new Phone((IBBDataObject)_phones.Item(index), SessionContext);
            }
        }

        #region IEnumerable<IPhone> Members

        public IEnumerator<IPhone> GetEnumerator()
        {
            return new PhonesEnumerator((IBBUICollection)_phones, SessionContext);
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        public static IPhone UpdatePhoneByType(IPhones phones, List<IPhone> phoneList, string phoneType, string phoneValue)
        {
            // Both searches skip inactive phones and compare types ignoring case under the current
            // culture. If several phones match, the first one in the list is used.
            var unlockedPhone = phoneList.FirstOrDefault(p => { return !p.Inactive && string.Equals(p.Type, phoneType, StringComparison.CurrentCultureIgnoreCase) && !p.Locked; });

            var lockedPhone = phoneList.FirstOrDefault(p => { return !p.Inactive && string.Equals(p.Type, phoneType, StringComparison.CurrentCultureIgnoreCase) && p.Locked; });
            // Traced for the value "555": if a locked phone holds "555", it is kept and any
            // unlocked phone of that type is soft-removed. If the locked phone holds "444", an
            // unlocked phone, created if none exists, gets "555" and DoNotShare. An empty value
            // only soft-removes the unlocked phone.
            if (!string.IsNullOrEmpty(phoneValue))
            {
                if (lockedPhone == null)
                {
                    if (unlockedPhone == null)
                    {
                        unlockedPhone = phones.Add();
                        unlockedPhone.Type = phoneType;
                    }
                    unlockedPhone.Number = phoneValue;
                    unlockedPhone.ShareStatus = PhoneShareStatus.DoNotShare;
                }
                else if (lockedPhone.Number == phoneValue)
                {
                    //If a phone is locked, use it.
                    if (unlockedPhone != null)
                    {
                        phones.Remove(unlockedPhone);
                    }
                }
                else
                {
                    if (unlockedPhone == null)
                    {
                        unlockedPhone = phones.Add();
                        unlockedPhone.Type = phoneType;
                    }
                    unlockedPhone.Number = phoneValue;
                    unlockedPhone.ShareStatus = PhoneShareStatus.DoNotShare;
                }
            }
            else if (unlockedPhone != null)
            {
                phones.Remove(unlockedPhone);
            }

            // The result may be null when no phone existed and none was created, or a phone that
            // was just marked inactive.
            return unlockedPhone;
        }

        public static void RemoveDuplicatePhones(IPhones phones, IBBSessionContext sessionContext)
        {
            List<string> phoneNumberTypes;
            // Without a session, no type qualifies for punctuation stripping, so numbers are only
            // upper-cased before grouping.
            if (sessionContext == null)
            {
                phoneNumberTypes = new List<string>(); ;
            }
            else
            {
                var codeTableServer = CodeTableServer.GetCodeTableServer(ECodeTableNumbers.tbnumPhoneTypes, sessionContext);
                phoneNumberTypes = codeTableServer.PhoneNumberTypes;
            }

            // Locked phones are excluded, so they are never force-removed. The anonymous-type key
            // compares Type case-sensitively, so "Home" and "home" form separate groups.
            var groupedPhoneList = from r in phones.Where(r => !r.Locked)
                                   group r by new { Type = r.Type, Number = StripNumber(r.Number, r.Type, phoneNumberTypes) };
            foreach (var grp in groupedPhoneList)
            {
                int count = grp.Count();
                if (count > 1)
                {
                    // OrderBy on a bool puts active phones (false) first, and the sort is stable.
                    // For a group [inactive A, active B, active C], the sorted list is [B, C, A],
                    // so B survives and C and A are deleted.
                    List<IPhone> sortedPhones = grp.OrderBy(r => r.Inactive).ToList();
                    for (int i = 1; i < count; ++i)
                    {
                        phones.ForceRemove(sortedPhones[i]);
                    }
                }
            }
        }

        private static string StripNumber(string number, string type, List<string> phoneNumberTypes)
        {
            // A null or empty number gives a null key, so all blank numbers of the same type fall
            // into one group and count as duplicates.
            if (string.IsNullOrEmpty(number))
            {
                return null;
            }
            // Upper-casing makes letters in numbers compare without regard to case.
            number = number.ToUpper(CultureInfo.CurrentCulture);
            //Remove unimportant characters, only for specificed types
            if (phoneNumberTypes.Contains(type))
            {
                // Only these four characters are removed: "(555) 123-4567" becomes "5551234567",
                // but dots and other separators stay.
                number = number.Replace("(", string.Empty).Replace(")", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);
            }
            return number;
        }
    }
}
