/*
 * Wraps an IBBDataObject and reads and writes its numbered fields as typed values. Code-table text
 * is trimmed and checked against its table, or added to it, then stored in display form. Booleans
 * are stored as -1 or 0, and dates as short-date strings in the current culture. CreateTopObject
 * makes a top object in the session's apartment, initialises it and can load a record. Equality
 * and hashing follow the wrapped DataObject, so two wrappers of one object are equal in
 * List.Contains; set DataObject before any field helper runs.
 */
using System;
using System.Linq;

using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.RELibB;

namespace BelraNor.RE7DataObjects
{
	public abstract class DataObjectBase
	{
		internal IBBDataObject DataObject { get; set; }
		internal IBBSessionContext SessionContext { get; set; }

		/// <summary>
		/// A null or whitespace value skips the lookup and stores an empty string. Otherwise the
		/// value is normalised, and a missing entry throws unless createValue adds it; the display
		/// form is stored and returned.
		/// </summary>
		protected string SetCodeTableFieldValue(int field, string value, IBBSessionContext sessionContext, ECodeTableNumbers codetableId, bool createValue = false)
		{
			value = Trim(value);
			if (!string.IsNullOrEmpty(value))
			{
				CodeTableServer codetable = CodeTableServer.GetCodeTableServer(codetableId, sessionContext);
				value = CodeTableServer.FixUpCodeTableValue(value);
				if (!codetable.Exists(value))
				{
					if (!createValue)
					{
						throw new Exception(string.Format("Value of '{0}' does not exist in code table '{1}'.", value, codetable.TableNumber));
					}
					else
					{
						codetable.Create(value);
					}
				}
				value = codetable.GetCodeTableDisplayValue(value);
			}
			DataObject[field] = value;
			return value;
		}

		protected static string Trim(string value)
		{
			return string.IsNullOrEmpty(value) ? string.Empty : value.Trim();
		}
		protected static string Trim(string value, int maxLength)
		{
			// Trims first, then cuts to length: "  abcdef " with maxLength 4 gives "abcd".
			string s = string.IsNullOrEmpty(value) ? string.Empty : value.Trim();
			if (s.Length > maxLength)
				s = s.Substring(0, maxLength);
			return s;
		}

		protected bool GetBoolFieldValue(int field)
		{
			// Only the text "-1" reads as true; any other integer is false, and null or
			// non-numeric text makes int.Parse throw.
			return int.Parse((string)DataObject[field]) == -1 ? true : false;
		}
		protected void SetBoolFieldValue(int field, bool value)
		{
			DataObject[field] = value == true ? -1 : 0;
		}

		protected DateTime? GetDateTimeFieldValue(int field)
		{
			string s = DataObject[field];
			DateTime dt;
			return (!string.IsNullOrEmpty(s) && DateTime.TryParse(s, out dt)) ? dt as DateTime? : null;
		}
		protected void SetDateTimeFieldValue(int field, DateTime? value)
		{
			// Null or MinValue clears the field; the short-date text is read back by TryParse in
			// the current culture.
			DataObject[field] = (value.HasValue && value.Value != DateTime.MinValue)
				? value.Value.ToString("d", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
		}

		internal static IBBTopObject CreateTopObject(IBBSessionContext sessionContext, string clsid, int idToLoad = 0, bool loadReadOnly = false)
		{
			IBBTopObject topObject = (IBBTopObject)((IBBCOMRoomate)sessionContext).CreateObjectInSameApartment(clsid);
			topObject.Init(ref sessionContext);
			// An idToLoad of zero or less returns an initialised object with no record; read-only
			// loading needs the object to implement IBBTopLockable.
			if (idToLoad > 0)
			{
				if (loadReadOnly)
				{
					((IBBTopLockable)topObject).LoadReadOnly(idToLoad);
				}
				else
				{
					topObject.Load(idToLoad);
				}
			}
			return topObject;
		}

		// Make objects comparable using C# semantics in List.Contains() and such
		public override bool Equals(object obj)
		{
			if (obj == null || this.DataObject == null)
				return false;

			DataObjectBase p = obj as DataObjectBase;
			if ((object)p == null || p.DataObject == null)
				return false;

			return (this.DataObject == p.DataObject);
		}
		public bool Equals(DataObjectBase p)
		{
			// If parameter is null return false:
			if ((object)p == null || this.DataObject == null || p.DataObject == null)
				return false;

			// Return true if the fields match:
			return (this.DataObject == p.DataObject);
		}
		public override int GetHashCode()
		{
			return (this.DataObject == null) ? 0 : DataObject.GetHashCode();
		}
	}
}
