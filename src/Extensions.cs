namespace ArchestrAEvents.EventStorage.Contract
{
    using ArchestrAServices.ASBContract;
    using ArchestrAEvents.Contract;
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Extension Methods
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Converts the given value into the required Type
        /// </summary>
        /// <typeparam name="TResultType">Type to be converted to</typeparam>
        /// <param name="value">value to convert</param>
        /// <returns>TResultType with converted value</returns>
        public static TResultType ConvertTo<TResultType>(this object value)
        {
            try
            {
                // Nullable targets convert to their underlying type, because Convert.ChangeType
                // cannot target Nullable<T> directly. For example, int? converts as int.
                Type type = Nullable.GetUnderlyingType(typeof(TResultType)) ?? typeof(TResultType);

                // Conversion uses the current culture, so a text value such as "1,5" parses
                // differently on different machines.
                return (TResultType)Convert.ChangeType(value, type, CultureInfo.CurrentCulture);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the property from the ArchestrAEvent
        /// </summary>
        /// <param name="archestraEvent">ArchestrA Event</param>
        /// <param name="propertyName">Name of the properrty</param>
        /// <returns>NamedValue</returns>
        public static NamedValue GetProperty(this ArchestrAEvent archestraEvent, string propertyName)
        {
            try
            {
                if (archestraEvent == null)
                {
                    throw new ArgumentNullException(nameof(archestraEvent));
                }

                // A blank or whitespace-only name is rejected the same way as null.
                if (string.IsNullOrWhiteSpace(propertyName))
                {
                    throw new ArgumentNullException(nameof(propertyName));
                }

                // A null or empty property array is treated as "not found" rather than as an
                // error.
                if (archestraEvent.Properties == null || archestraEvent.Properties.Length == 0)
                {
                    return null;
                }

                // The name match ignores case and the first match wins when names repeat. A
                // property with a null Name throws here.
                return archestraEvent.Properties.FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the property string value from the ArchestrAEvent
        /// </summary>
        /// <param name="archestraEvent">ArchestrA Event</param>
        /// <param name="propertyName">Name of the properrty</param>
        /// <returns>string</returns>
        public static string GetPropertyValue(this ArchestrAEvent archestraEvent, string propertyName)
        {
            try
            {
                var property = GetProperty(archestraEvent, propertyName);

                // Returns null whenever the property, its Value or its Item is missing, so callers
                // must handle null, not an empty string.
                if (property != null && property.Value != null && property.Value.Item != null)
                {
                    return Convert.ToString(property.Value.Item, CultureInfo.CurrentCulture);
                }

                return null;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the user domain and user name from the property value of the ArchestrAEvent
        /// </summary>
        /// <param name="archestraEvent">ArchestrA Event</param>
        /// <param name="propertyName">Name of the properrty</param>
        /// <param name="domainName">User Domain name</param>
        /// <param name="userName">UserName</param>
        public static void GetUserAndDomain(this ArchestrAEvent archestraEvent, string propertyName, out string domainName, out string userName)
        {
            try
            {
                // Both outputs start empty, so a missing property or a null value yields empty
                // strings rather than null.
                domainName = string.Empty;
                userName = string.Empty;

                var property = GetProperty(archestraEvent, propertyName);

                if (property != null && property.Value != null && property.Value.Item != null)
                {
                    string domainAndUser = Convert.ToString(property.Value.Item, CultureInfo.CurrentCulture);

                    if (domainAndUser.Contains(@"\"))
                    {
                        var domainAndUserParts = domainAndUser.Split(new char[] { '\\' });

                        if (domainAndUserParts.Length == 2)
                        {
                            domainName = domainAndUserParts[0];
                            userName = domainAndUserParts[1];
                        }
                    }
                    else
                    {
                        userName = domainAndUser;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the Type safe property value from the ArchestrAEvent
        /// </summary>
        /// <typeparam name="TPropertyType">Type of the property value</typeparam>
        /// <param name="archestraEvent">ArchestrA Event</param>
        /// <param name="propertyName">Name of the properrty</param>
        /// <returns>TPropertyType</returns>
        public static TPropertyType GetPropertyValue<TPropertyType>(this ArchestrAEvent archestraEvent, string propertyName)
        {
            TPropertyType value = default(TPropertyType);
            try
            {
                var property = GetProperty(archestraEvent, propertyName);

                // A missing property or a null Value gives default(TPropertyType). Conversion
                // failures are not caught here; they reach the caller.
                if (property != null && property.Value != null)
                {
                    value = ConvertTo<TPropertyType>(property.Value.Item);
                }
            }
            catch
            {
                throw;
            }

            return value;
        }

        /// <summary>
        /// Gets the property value Type safe from the ArchestrAEvent
        /// In case of conversion failiures it will return the default value provided
        /// </summary>
        /// <typeparam name="TPropertyType">Type of Value to be returned</typeparam>
        /// <param name="archestraEvent">Archestra Event</param>
        /// <param name="propertyName">Name of the property</param>
        /// <param name="defaultValue">Default value to be returned in case of conversion error</param>
        /// <returns>TPropertyType</returns>
        public static TPropertyType GetPropertyValue<TPropertyType>(this ArchestrAEvent archestraEvent, string propertyName, TPropertyType defaultValue)
        {
            TPropertyType value = defaultValue;

            try
            {
                var property = GetProperty(archestraEvent, propertyName);

                // A missing property or a null Value keeps defaultValue. A present Value whose
                // Item is null is still passed to ConvertTo.
                if (property != null && property.Value != null)
                {
                    // Only format, overflow and cast failures fall back to defaultValue. Any other
                    // exception from the lookup or conversion still propagates, including
                    // ArgumentNullException for a null event or blank name.
                    value = ConvertTo<TPropertyType>(property.Value.Item);
                }
            }
            catch (FormatException)
            {
                value = defaultValue;
            }
            catch (OverflowException)
            {
                value = defaultValue;
            }
            catch (InvalidCastException)
            {
                value = defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Gets the archestra event as string for logging
        /// </summary>
        /// <param name="archestraEvent">ArchestraEvent</param>
        /// <returns>Event as string</returns>
        public static string ToLogString(this ArchestrAEvent archestraEvent)
        {
            // A null event logs as an empty string instead of throwing.
            if (archestraEvent == null)
            {
                return string.Empty;
            }
            else
            {
                StringBuilder stringbuilder = new StringBuilder();

                // Fields go out in the order {9},{0}..{8}, so each line starts with the logging
                // time (DateTime.Now) and then the event Id with dashes removed and upper-cased,
                // e.g. 1A2B...::... The format string and argument list must change together.
                stringbuilder.AppendFormat(
                    CultureInfo.CurrentCulture,
                    "{9}::{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                    archestraEvent.Id.ToString().Replace("-", string.Empty).ToUpper(CultureInfo.CurrentCulture),
                    archestraEvent.EventTime,
                    archestraEvent.System,
                    archestraEvent.Source,
                    archestraEvent.Area,
                    archestraEvent.EventType,
                    archestraEvent.Priority,
                    archestraEvent.Severity,
                    archestraEvent.DisplayText,
                    DateTime.Now);

                stringbuilder.Append("Properties:{");

                if (archestraEvent.Properties != null)
                {
                    foreach (var item in archestraEvent.Properties)
                    {
                        // Each property is written as Name=Value followed by a pipe, so the list
                        // always ends in a pipe before the closing brace. A property whose Value
                        // is null prints as an empty value.
                        stringbuilder.AppendFormat("{0}={1}|", item.Name, item.Value != null ? item.Value.Item : null);
                    }
                }

                stringbuilder.Append("}");

                return stringbuilder.ToString();
            }
        }

        /// <summary>
        /// Truncates the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="length">The length.</param>
        public static string Truncate(this string value, int length)
        {
            try
            {
                // Null, empty and whitespace-only strings come back unchanged, and so does any
                // string when length is zero or negative. Otherwise the result is cut to at most
                // length characters, e.g. "abcdef" with 3 becomes "abc".
                if (string.IsNullOrWhiteSpace(value) || length <= 0 || (value != null && value.Length <= length))
                {
                    return value;
                }

                return value.Substring(0, length);
            }
            catch
            {
                throw;
            }
        }
    }
}
