/*
 * Formats a numeric parameter with a .NET standard or custom numeric format string and an optional
 * culture, returning the formatted text. Execute gathers the three parameters into a
 * FormatNumberSettings, resolves the culture and formats the number as a double. If the format
 * string is rejected for a double, it retries with the number as an int. Every failure becomes a
 * RulesLibraryException.
 */
namespace Norrevik.Tools.RulesLibrary
{
	using System;
	using System.Collections.Generic;
	using System.Xml.XPath;
	using Microsoft.Office.InfoPath;
	using System.Xml.Xsl;
	
	using System.Globalization;
	using System.Resources;
	
	
	
	
	
	
        internal class FormatNumber : CommandStarter
        {
            private const string INVALID_CULTURE = "{0} is not a valid culture name";
            private const string Param_Value = "value";
            private const string Param_Format = "format";
            private const string Param_Culture = "culture";
            private const string FORMATNUMBER_ERROR = "Unable to format number.";
            
            protected override IEnumerable<QRulesParameter> RequiredParameters
            {
                get
                {
                    return new QRulesParameterSet {
                        { Param_Value, "The number value to apply the format to" },
                        { Param_Format, "The standard or custom format for the returned string" }
                    };
                }
            }

            protected override IEnumerable<QRulesParameter> OptionalParameters
            {
                get
                {
                    return new QRulesParameterSet {
                        { Param_Culture, "The desired culture provider for the returned string" }
                    };
                }
            }

            protected override ICommandResult Execute()
            {
                FormatNumberSettings settings = GetSettings();
                string result = PerformFormatNumber(settings);
                return new CommandResult() { Success = SuccessValue.True, Result =  result };
            }

            private static FormatNumberSettings GetSettings()
            {
                // value is read as a double with no default and with showUsage set, so
                // GetDoubleParamValue decides how a missing or bad value is reported. format and
                // culture are taken as raw strings.
                return new FormatNumberSettings() { 
                    NumberToFormat = Commands.GetDoubleParamValue(Param_Value, DefaultValueExist: false, showUsage: true),
                    Format = Commands.GetParamValue(Param_Format),
                    Culture = Commands.GetParamValue(Param_Culture) }; 
            }

            private static string PerformFormatNumber(FormatNumberSettings settings)
            {
                CultureInfo culture = GetCulture(settings.Culture);
                try
                {
                    return settings.NumberToFormat.ToString(settings.Format, culture);
                }
                catch (System.FormatException)
                {
                    try
                    {
                        int intVal = int.Parse(settings.NumberToFormat.ToString());
                        return intVal.ToString(settings.Format, culture);
                    }
                    catch (Exception)
                    {
                        throw new RulesLibraryException(FORMATNUMBER_ERROR);
                    }
                }
                catch (Exception)
                {
                    throw new RulesLibraryException(FORMATNUMBER_ERROR);
                }
            }
            
            private static CultureInfo GetCulture(string cultureName)
            {
                try
                {
                    // An empty or missing culture falls back to the current culture. An unknown
                    // name makes the CultureInfo constructor throw, which is reported with the
                    // name filled in.
                    if (String.IsNullOrEmpty(cultureName))
                        return CultureInfo.CurrentCulture;
                    return new CultureInfo(cultureName);
                }
                catch (Exception)
                {
                    throw new RulesLibraryException(String.Format(INVALID_CULTURE, cultureName));
                }
            }
        }
}
