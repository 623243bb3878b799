/*
 * Defines a calendar timeline that keeps its group color and list of calendars to show in the base
 * Timeline's property store under keys from Constants. It also defines a WPF validation rule that
 * rejects blank input.
 */
using System;
using System.Windows.Controls;
using Oblatix.CyveTor.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public GoogleCalendarTimeline(
            TimelineType timelineType, 
            string typeName, 
            string genericTypeName, 
            Func<Timeline, string> getDefaultDisplayName) : base(
                timelineType, 
                typeName, 
                genericTypeName, 
                getDefaultDisplayName)
        {
        }

        /// <summary>
        /// Neither property has a field of its own, and every read and write goes through the base
        /// class property store under its Constants key.
        /// </summary>
        public int GroupColor
        {
            get
            {
                return this.GetPropertyValueOrDefault<int>(Constants.GroupColor);
            }
            set
            {
                this.SetPropertyValueOrDefault(Constants.GroupColor, value);
            }
        }

        public string[] CalendarsToShow
        {
            get
            {
                return this.GetPropertyValueOrDefault<string[]>(Constants.CalendarsToShow);
            }
            set
            {
                this.SetPropertyValueOrDefault(Constants.CalendarsToShow, value);
            }
        }
    }    


    public class RequiredValidationRule : ValidationRule
    {
        public RequiredValidationRule()
        {
        }

        #region IValidationRule Members

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);

            // Null becomes an empty string before trimming, so null, "" and "   " all fail, while
            // "0" passes.
            if ((value ?? string.Empty).ToString().Trim().Length <= 0)
            {
                result = new ValidationResult(false, @"This field is required.");

            }

            return result;
        }

        #endregion
    }    
}
