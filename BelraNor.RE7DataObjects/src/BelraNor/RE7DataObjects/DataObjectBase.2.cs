/*
 * Base class for wrappers around one data object and its session context. It provides typed field
 * helpers for code-table text, trimmed strings, boolean flags and dates. It creates top-level
 * objects in the session's apartment. Two wrappers are equal when they hold the same data object
 * reference.
 */
using System;
using System.Globalization;
using Eltelix.PIA.RE7.BBInterfaces;

namespace BelraNor.RE7DataObjects
{
	public abstract class DataObjectBase
	{
		internal IBBDataObject DataObject { get; set; }
		internal IBBSessionContext SessionContext { get; set; }

		protected string SetCodeTableFieldValue(int field, string value, IBBSessionContext sessionContext, ECodeTableNumbers codetableId, bool createValue = false) {
			// Null and whitespace-only values become empty. Empty values skip the code-table
			// lookup and clear the field.
			value = Trim(value);

			if (!string.IsNullOrEmpty(value)) {
				CodeTableServer codeTable = CodeTableServer.GetCodeTableServer(codetableId, sessionContext);
				// The value is normalised before the existence check, so the check and any
				// creation use the normalised text.
				value = CodeTableServer.FixUpCodeTableValue(value);

				if (!codeTable.Exists(value)) {
					// Without createValue, a value missing from the table makes this throw before
					// the field is written.
					if (createValue )
						codeTable.Create(value);
					else
						throw new Exception(string.Format("Value of '{0}' does not exist in code table '{1}'.", value, codeTable.TableNumber));
				}

				// The field stores the table's display value, which is also what the method
				// returns.
				value = codeTable.GetCodeTableDisplayValue(value);
			}

			DataObject[field] = value;
			return value;
		}

		protected static string Trim(string value) {
			return string.IsNullOrEmpty(value) ? string.Empty : value.Trim();
		}

		protected static string Trim(string value, int maxLength) {
			string result = string.IsNullOrEmpty(value) ? string.Empty : value.Trim();

			// For example, "  abc  " with a maxLength of 2 trims to "abc" and is then cut to "ab".
			if (result.Length > maxLength)
				result = result.Substring(0, maxLength);

			return result;
		}

		protected bool GetBoolFieldValue(int field) {
			// Any nonzero number reads as true. A non-numeric field makes int.Parse throw.
			return (int.Parse(Convert.ToString(DataObject[field])) != 0);
		}

		protected void SetBoolFieldValue(int field, bool value) {
			// True is stored as -1 and false as 0.
			DataObject[field] = value ? -1 : 0;
		}

		// To get or set date fields use the calendar date portion only (year, month and day)
		protected DateTime? GetDateTimeFieldValue(int field) {
			// The field is cast to string, so the stored value must be a string or null. Parsing
			// follows the current culture.
			string fieldValue = (string)DataObject[field];

			DateTime parsedDate;
			if (!string.IsNullOrEmpty(fieldValue) && DateTime.TryParse(fieldValue, out parsedDate))
				return parsedDate;

			return null;
		}


		protected void SetDateTimeFieldValue(int field, DateTime? value) {
			string stringValue;

			// Null and DateTime.MinValue both clear the field. Other dates are written as short
			// dates in the current culture.
			if (value != null && value.Value != DateTime.MinValue)
				stringValue = value.Value.ToString("d", CultureInfo.CurrentCulture);
			else
				stringValue = string.Empty;

			DataObject[field] = stringValue;
		}

		internal static IBBTopObject CreateTopObject(IBBSessionContext sessionContext, string clsid, int idToLoad = 0, bool loadReadOnly = false) {
			// The object is created in the session's apartment and initialised with the session
			// before anything is loaded.
			IBBTopObject topObject = (IBBTopObject)((IBBCOMRoomate)sessionContext).CreateObjectInSameApartment(clsid);
			topObject.Init(ref sessionContext);
			// An id of zero or below leaves the object new and unloaded. A loadReadOnly request
			// needs the object to implement IBBTopLockable.
			if (idToLoad > 0) {
				if (!loadReadOnly)
					topObject.Load(idToLoad);
				else
					((IBBTopLockable)topObject).LoadReadOnly(idToLoad);
			}

			return topObject;
		}

		#region Equality
		public override bool Equals(object obj) {
			// A wrapper without a data object is never equal to anything, including itself.
			if (obj == null || DataObject == null)
				return false;

			DataObjectBase objectWrapper = obj as DataObjectBase;
			if (objectWrapper == null || objectWrapper.DataObject == null)
				return false;

			return ReferenceEquals(this.DataObject, objectWrapper.DataObject);
		}

		public bool Equals(DataObjectBase p) {
			if (p == null || DataObject == null || p.DataObject == null)
				return false;

			return ReferenceEquals(this.DataObject, p.DataObject);
		}

		public override int GetHashCode() {
			// Uses the hash of the wrapped object, matching the reference-based equality.
			return (DataObject == null) ? 0 : DataObject.GetHashCode();
		}
		#endregion
	}
}
