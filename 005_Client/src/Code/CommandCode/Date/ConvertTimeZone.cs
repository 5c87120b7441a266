using System;
using System.Collections.Generic;
#if (COMPILE_BROWSER_CODE || COMPILE_CLIENT_CODE || COMPILE_FARM_CODE)
using Form = System.Windows.Forms.Control;
#endif
namespace Norrevik.Tools.RulesLibrary
{
#if (COMPILE_CLIENT_CODE || COMPILE_FARM_CODE || COMPILE_BROWSER_CODE)
	internal class ConvertTimeZone : CommandStarter
#else
	public class ConvertTimeZone
#endif
	{
		#region Constants

		private const string PARAM_DATETIME = "datetime";
		private const string PARAM_TZ1 = "tzsource";
		private const string PARAM_TZ2 = "tzresult";

		private const string ERROR_INVALID_TIME_ZONE = "An error occurred trying to get information for a time zone.";
		private const string ERROR_CONVERTING = "An error occurred trying to convert the date time to the desired time zone.";
		private const string ERROR_INVAILD_DATE = "An error occurred trying to convert the date time string to a date time.";

		#endregion

		#region Browser specific
#if COMPILE_BROWSER_CODE
		protected override IEnumerable<QRulesParameter> RequiredParameters
		{
			get
			{
				return new QRulesParameterSet
			       	{
						{ PARAM_DATETIME, "The date time to convert" },
						{ PARAM_TZ2, "The desired time zone to convert the date time to" }
			       	};
			}
		}

		protected override IEnumerable<QRulesParameter> OptionalParameters
		{
			get
			{
				return new QRulesParameterSet
			       	{
						{ PARAM_TZ1, "The current time zone for the date time - defaults to local (or server if a browser form)" },
			       		{ PARAM_FORMAT, "An optional format for the result - can be standard or custom date time format string" }
			       	};
			}
		}

		protected override ICommandResult Execute()
		{
			string tz1 = GetParamValue(PARAM_TZ1, TimeZoneInfo.Local.Id);
			string tz2 = GetParamValue(PARAM_TZ2, null);
			string dateTimeString = GetParamValue(PARAM_DATETIME, null);
			string format = GetParamValue(PARAM_FORMAT, "g");

			DateTime dateTime;
			ICommandResult result;
			try
			{
				dateTime = DateTime.Parse(dateTimeString);
				result = new CommandResult
						{
							Result = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(dateTime, tz1, tz2).ToString(format),
							Success = SuccessValue.True
						};
			}
			catch (FormatException)
			{
				result = new CommandResult
						{
							Result = string.Empty,
							Success = SuccessValue.False,
							Error = ERROR_INVAILD_DATE
						};
			}
			catch (TimeZoneNotFoundException)
			{
				result = new CommandResult
						{
							Result = string.Empty,
							Success = SuccessValue.False,
							Error = ERROR_INVALID_TIME_ZONE
						};
			}
			catch (InvalidTimeZoneException)
			{
				result = new CommandResult
						{
							Result = string.Empty,
							Success = SuccessValue.False,
							Error = ERROR_INVALID_TIME_ZONE
						};
			}
			catch (Exception)
			{
				result = new CommandResult
						{
							Result = string.Empty,
							Success = SuccessValue.False,
							Error = ERROR_CONVERTING
						};
			}

			return result;
		}
#endif
		#endregion
	}
}
