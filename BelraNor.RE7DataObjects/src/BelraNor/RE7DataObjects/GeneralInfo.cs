/*
 * Reads installation-wide settings through a session and caches them in static fields shared by
 * every caller. The cached values are the fiscal year's last day, the product version, and two
 * flags set by comparing that version with fixed thresholds. EnableCache affects only the
 * fiscal-year value. Both flags get the version string from GetRaiserEdgeVersion, which takes its
 * first part from GetRaiserEdgeMajorVersion. The long-description user preference is read fresh on
 * each call.
 */
using System;
using System.Runtime.InteropServices;

using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.RELibB;

namespace BelraNor.RE7DataObjects
{
	public static class GeneralInfo
	{
		/// <summary>
		/// When false, the fiscal-year end is recomputed on every call; when true, the first result
		/// stays even after that date has passed.
		/// </summary>
		public static bool EnableCache = true;

		// Cached values as they don't change per session
		private static DateTime? _lastDayOfFiscalYear = null;
		private static int? raiserEdgeMajorVersion = null;
		private static string raiserEdgeVersion = null;
		private static bool? phonesTiedToAddresses = null;
		private static bool? genderIsCodeTableField = null;

		public static DateTime? GetLastDayOfFiscalYear(IBBSessionContext sessionContext)
		{
			if (!EnableCache || !_lastDayOfFiscalYear.HasValue)
			{
				_lastDayOfFiscalYear = GetLastDayOfFiscalYear(GetFiscalYearEnds(sessionContext), System.DateTime.Today);
			}
			return _lastDayOfFiscalYear;
		}
		internal static string GetFiscalYearEnds(IBBSessionContext sessionContext)
		{
			string fiscalYearEnds = null;
			if (sessionContext != null)
			{
				CGenInfo generalInfo = null;
				try
				{
					generalInfo = (CGenInfo)((IBBCOMRoomate)sessionContext).CreateObjectInSameApartment("RELibB7.CGenInfo");
					generalInfo.Init(ref sessionContext);
					generalInfo.Load();
					fiscalYearEnds = generalInfo[EGENINFOFields.GENINFO_fld_FISCAL_YEAR_ENDS];
				}
				finally
				{
					generalInfo.CloseDown();
					ComObject.Release(generalInfo);
				}
			}
			return fiscalYearEnds;
		}

		/// <summary>
		/// Example: "June" with today in August gives June 1 plus one month minus a day, June 30
		/// this year, which is before today, so June 30 next year; with today in March it stays
		/// this year. Month text that is not a full month name in the current culture makes
		/// ParseExact throw.
		/// </summary>
		internal static DateTime? GetLastDayOfFiscalYear(string fiscalYearEndsMonth, DateTime today)
		{
			DateTime? lastDayOfFiscalYear = null;
			if (!string.IsNullOrEmpty(fiscalYearEndsMonth))
			{
				int year = today.Year;
				DateTime d = DateTime.ParseExact(fiscalYearEndsMonth, "MMMM", System.Globalization.CultureInfo.CurrentCulture);
				d = new DateTime(year, d.Month, 1);
				d = d.AddMonths(1);
				lastDayOfFiscalYear = d.AddDays(-1);
				if (lastDayOfFiscalYear < today)
				{
					d = lastDayOfFiscalYear.Value;
					lastDayOfFiscalYear = d.AddYears(1);
				}
			}
			return lastDayOfFiscalYear;
		}

		public static int GetRaiserEdgeMajorVersion(IBBSessionContext sessionContext)
		{
			// The single & evaluates both sides. With a null session and nothing cached, .Value
			// throws InvalidOperationException.
			if (sessionContext != null & !GeneralInfo.raiserEdgeMajorVersion.HasValue)
			{
				GeneralInfo.raiserEdgeMajorVersion = sessionContext.get_VersionInfo(Eltelix.PIA.RE7.BBInterfaces.BBVersionInfo.BBVI_API_PRODUCT_VERSION);
			}
			return GeneralInfo.raiserEdgeMajorVersion.Value;
		}
		public static string GetRaiserEdgeVersion(IBBSessionContext sessionContext)
		{
			if (sessionContext != null && string.IsNullOrEmpty(GeneralInfo.raiserEdgeVersion))
			{
				// Builds "major.build.patch" text that the Version constructor in the flag methods
				// parses.
				GeneralInfo.raiserEdgeVersion = string.Format("{0}.{1}.{2}", GetRaiserEdgeMajorVersion(sessionContext),
					sessionContext.get_VersionInfo(Eltelix.PIA.RE7.BBInterfaces.BBVersionInfo.BBVI_API_PRODUCT_BUILD),
					sessionContext.get_VersionInfo(Eltelix.PIA.RE7.BBInterfaces.BBVersionInfo.BBVI_API_PRODUCT_PATCH));
			}
			return GeneralInfo.raiserEdgeVersion;
		}

		public static bool GetPhonesTiedToAddresses(IBBSessionContext sessionContext)
		{
			if (!phonesTiedToAddresses.HasValue)
			{
				// We haven't loaded the value before, which means we don't know what it is, so look it up
				string ver = GetRaiserEdgeVersion(sessionContext);
				if (ver != null)
				{
					Version minVersion = new Version("794.0.0");
					Version myVersion = new Version(ver);
					// True for versions up to and including 794.0.0. If no version is available,
					// the flag stays unset, true is returned, and the lookup runs again next time.
					phonesTiedToAddresses = myVersion <= minVersion;
				}
			}
			return phonesTiedToAddresses.GetValueOrDefault(true);
		}

		public static bool GenderIsCodeTableField(IBBSessionContext sessionContext)
		{
			if (!genderIsCodeTableField.HasValue)
			{
				// We haven't loaded the value before, which means we don't know what it is, so look it up
				string ver = GetRaiserEdgeVersion(sessionContext);
				if (ver != null)
				{
					Version minVersion = new Version("796.6402.6");
					Version myVersion = new Version(ver);
					// Only versions strictly above the threshold count; with no version, false is
					// returned and the lookup is retried.
					genderIsCodeTableField = myVersion > minVersion;
				}
			}
			return genderIsCodeTableField.GetValueOrDefault(false);
		}

		public static bool GetUserOptionUseLongDescription(IBBSessionContext sessionContext)
		{
			CCommonCode cc = null;
			try
			{
				cc = (CCommonCode)((IBBCOMRoomate)sessionContext).CreateObjectInSameApartment("RELibB7.CCommonCode");
				cc.Init(ref sessionContext);
				// The preference is stored as text, with -1 meaning enabled, the same encoding as
				// the bool fields in DataObjectBase.
				return int.Parse(cc.Users_GetUserPref(EUSERFields.USER_fld_CODETABLE_LONG_DESC)) == -1;
			}
			finally
			{
				if (cc != null)
				{
					cc.CloseDown();
					ComObject.Release(cc);
				}
			}
		}
	}
}
