namespace ArchestrAEvents.EventStorage.Contract
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using ArchestrAAlarmsAndEvents.Logger;
    using ArchestrAEvents.Contract;
    using ArchestrAEvents.EventStorage;
    using ArchestrAEvents.EventStorage.Contract.Properties;
    using ArchestrAServices.ASBContract;

    /// <summary>
    /// Maintains connection and TransactSQL commands to transmit all types of alarms and events to EvetnStore database
    /// </summary>
    public class EventStorageDatabaseConnectionCache : IEventStorageDatabaseConnectionCache
    {
        /// <summary>
        /// The Alarm Table name in Database
        /// </summary>
        internal const string AlarmsTableName = "Alarms";

        /// <summary>
        /// The Event Table name in Database
        /// </summary>
        internal const string EventsTableName = "Events";

        /// <summary>
        /// Whether to use condition variable as tagnames, this will be used in alarm store
        /// </summary>
        private static bool useConditionVariableAsTagnames = false;

        /// <summary>
        /// The properties that are mapped to dedicated database columns
        /// </summary>
        private static List<string> mappedAlarmEventProperties = new List<string>();

        /// <summary>
        /// The last monitored time of event store
        /// </summary>
        private DateTime lastMonitoredTime = default(DateTime);

        /// <summary>
        /// The SQL connection string to make connection to database.
        /// </summary>
        private string sqlConnectionString;

        /// <summary>
        /// Gets the SQL connection string to make connection to database.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return sqlConnectionString;
            }
        }

        /// <summary>
        /// Gets or sets and returns last monitored time
        /// </summary>
        public DateTime LastMonitoredTime
        {
            get
            {
                return lastMonitoredTime;
            }

            set
            {
                lastMonitoredTime = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use condition variable as tagnames for alarm store
        /// </summary>
        public bool UseConditionVariableAsTagnames
        {
            get
            {
                return useConditionVariableAsTagnames;
            }
            set
            {
                useConditionVariableAsTagnames = value;
            }
        }

        /// <summary>
        /// Converts the milliseconds to time format
        /// </summary>
        /// <param name="milliseconds">Milliseconds to be converted</param>
        /// <returns>The number dat in string format</returns>
        public static string ConvertMSToTimeFormat(long milliseconds)
        {
            // Worked example: 90061001 ms is 86400000 + 3600000 + 60000 + 1000 + 1, which gives
            // "001 01:01:01.001". Days are padded to three digits, so the normal output is 16
            // characters and fits the 17-character truncation at the caller. Longer day counts are
            // not clipped here.
            const long MillisecondsInADay = 24 * 60 * 60 * 1000;
            const long MillisecondsInAnHour = 60 * 60 * 1000;
            const long MillisecondsInAMinute = 60 * 1000;
            const long MillisecondsInASecond = 1000;

            long days = milliseconds / MillisecondsInADay;
            long hrs = (milliseconds - (days * MillisecondsInADay)) / MillisecondsInAnHour;
            long mins = (milliseconds - (days * MillisecondsInADay) - (hrs * MillisecondsInAnHour)) / MillisecondsInAMinute;
            long sec = (milliseconds - (days * MillisecondsInADay) - (hrs * MillisecondsInAnHour) - (mins * MillisecondsInAMinute)) / MillisecondsInASecond;
            long msec = milliseconds - (days * MillisecondsInADay) - (hrs * MillisecondsInAnHour) - (mins * MillisecondsInAMinute) - (sec * MillisecondsInASecond);

            return days.ToString("D3", CultureInfo.CurrentCulture) + " " + hrs.ToString("D2", CultureInfo.CurrentCulture) + ":" + mins.ToString("D2", CultureInfo.CurrentCulture) + ":" + sec.ToString("D2", CultureInfo.CurrentCulture) + "." + msec.ToString("D3", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Gets the events DataSet with Alarm and Events tables. Maps properties from ASB contract to database columns.
        /// </summary>
        /// <param name="eventBatch">The set of events</param>
        /// <returns>The DataSet to be inserted in EventStore database</returns>
        public DataSet GetEventDataSet(IEnumerable<ArchestrAEvent> eventBatch)
        {
            try
            {
                // Alarm and event filtering below returns lazy sequences, so the batch is
                // enumerated again by each Count and foreach. Null entries are dropped from both
                // sets, and an item lacking IsAlarm counts as a plain event.
                using (DataSet eventDataSet = new DataSet())
                {
                    eventDataSet.Locale = CultureInfo.CurrentCulture;
                    /* Filter events which are not alarms */
                    var events = eventBatch.Where(e => e != null && !e.GetPropertyValue<bool>("IsAlarm", false));

                    /* Filter events which are alarms */
                    var alarmEvents = eventBatch.Where(e => e != null && e.GetPropertyValue<bool>("IsAlarm", false));

                    // The table builders return null for an empty set, so the DataSet may hold
                    // zero, one or two tables. Consumers should look a table up by its name rather
                    // than by position.
                    DataTable eventsTable = GetEventsDataTable(events); /* Pass in the collection of non-null event contracts */

                    if (eventsTable != null)
                    {
                        eventDataSet.Tables.Add(eventsTable);
                    }

                    DataTable alarmsTable = GetAlarmsDataTable(alarmEvents); /* Pass in the collection of non-null event contracts */

                    if (alarmsTable != null)
                    {
                        eventDataSet.Tables.Add(alarmsTable);
                    }

                    return eventDataSet;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Initializes this object with the specified connection string
        /// </summary>
        /// <param name="connectionString">The connection string to connect to aaEventStore</param>
        /// <param name="error">Error value if any</param>
        /// <returns>Returns true if no error, false otherwise</returns>
        [SuppressMessage("Microsoft.Design", "CA1031", Justification = "This method will not throw any new exception", Scope = "Just for this method")]
        public bool Initialize(string connectionString, out string error)
        {
            error = string.Empty;
            try
            {
                // Whitespace-only strings are rejected as well as null and empty. The exception is
                // caught below and reported only through the error text and a false result.
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    throw new ArgumentNullException("connectionString", " Connection string cannot be empty");
                }

                this.sqlConnectionString = connectionString;

                // The mapped-property list is static and is filled once per process, so a second
                // Initialize call or a second instance reuses it.
                GetMappedAlarmEventProperties();
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Disconnects from the database.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <returns>Returns true if succeed, false otherwise.</returns>
        public bool Uninitialize(out string error)
        {
            error = null;
            return true;
        }

        /// <summary>
        /// Checks if the mandatory parameter exists in the alarm message
        /// </summary>
        /// <param name="item">Alarm contract</param>
        /// <param name="logger">Logger instance</param>
        /// <param name="propertyName">Property name to be checked</param>
        /// <returns>True if the value is not null or empty, false otherwise</returns>
        private static bool CheckMandatoryPropertyExists(ArchestrAEvent item, ArchestrALogger logger, string propertyName)
        {
            // A whitespace-only value counts as missing. The warning names both the property and
            // the event ID so that a skipped alarm can be traced.
            if (string.IsNullOrWhiteSpace(item.GetPropertyValue(propertyName)))
            {
                logger.Warning(Resources.AlarmSkipValidationMessage, propertyName, item.ID);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills the alarm data row. Maps properties from ASB contract to database columns
        /// </summary>
        /// <param name="item">The alarm event</param>
        /// <param name="dr">The data row to be filled</param>
        private static void FillAlarmDataRow(ArchestrAEvent item, DataRow dr)
        {
            string sourceConditionVariable = item.GetPropertyValue<string>("Source_ConditionVariable", string.Empty);
            string sourceProcessVariable = item.GetPropertyValue<string>("Source_ProcessVariable", string.Empty);

            /* When UseConditionVariableAsTagnames is true or ProcessVariable is empty, then use ConditionVariable else ProcessVariable */
            string tagname = useConditionVariableAsTagnames || string.IsNullOrWhiteSpace(sourceProcessVariable) ? sourceConditionVariable : sourceProcessVariable;

            /* Alarmtype property holds true event type */
            string trueEventType = item.Type;
            string alarmState = item.GetPropertyValue<string>("Alarm_State", "UNACK_ALM");

            // Dashes are removed and the text is upper-cased invariantly, so a standard GUID
            // string becomes exactly 32 hex characters. Alarm_ID has already been checked as
            // non-blank by ValidateAlarmProperties.
            dr.SetField(Resources.AlarmGuidColumn, item.GetPropertyValue("Alarm_ID").Replace("-", string.Empty).ToUpper(CultureInfo.InvariantCulture).Truncate(32)); /* Mandatory */
            dr.SetField(Resources.AlarmHandleColumn, item.GetPropertyValue<int>("AlarmHandle", 0));
            dr.SetField(Resources.ProviderNameColumn, item.GetPropertyValue<string>("Provider_NodeName", string.Empty).Truncate(32));
            dr.SetField(Resources.ProviderTypeColumn, item.GetPropertyValue<string>("Provider_System", string.Empty).Truncate(32));
            dr.SetField(Resources.GroupNameColumn, item.GetPropertyValue("Source_Area").Truncate(32));
            dr.SetField(Resources.TagNameColumn, tagname.Truncate(132));
            dr.SetField(Resources.TagTypeColumn, item.GetPropertyValue<string>("Alarm_TagType", string.Empty).Truncate(32));
            dr.SetField(Resources.LoggingNodeColumn, item.GetPropertyValue<string>("Provider_NodeName", string.Empty).Truncate(32));
            // A null Alarm_IsSilenced stores null. Otherwise the column holds its negation, so a
            // silenced alarm is stored as not active.
            dr.SetField(Resources.IsActiveColumn, item.GetPropertyValue<bool?>("Alarm_IsSilenced", false) == null ? (bool?)null : !item.GetPropertyValue<bool?>("Alarm_IsSilenced", false));
            dr.SetField(Resources.TimeDelayColumn, item.GetPropertyValue<double?>("TimeDelay", null));
            dr.SetField(Resources.AlarmClassColumn, item.GetPropertyValue<string>("Alarm_Class", string.Empty).Truncate(5));
            dr.SetField(Resources.AlarmTypeColumn, item.GetPropertyValue<string>("Alarm_Type", string.Empty).Truncate(6));
            dr.SetField(Resources.AlarmStateColumn, alarmState.Truncate(9));
            // Only ACK_ALM and ACK_RTN count as acknowledged (0). Any other state, including the
            // UNACK_ALM default used when Alarm_State is absent, stores 1.
            dr.SetField(Resources.OutStandingACKsColumn, alarmState.Equals("ACK_ALM") || alarmState.Equals("ACK_RTN") ? 0 : 1);
            dr.SetField(Resources.PriorityColumn, item.GetPropertyValue<int?>("Priority", 0));
            // The numeric columns take the parsed double form of the strings, while the raw text
            // is kept separately in the string columns below.
            dr.SetField(Resources.LimitColumn, FormatLimitValueString(item.GetPropertyValue("Alarm_LimitString")));            
            dr.SetField(Resources.AlarmValueColumn, FormatLimitValueString(item.GetPropertyValue("ValueString")));
            dr.SetField(Resources.ValueStringColumn, item.GetPropertyValue("ValueString").Truncate(131));
            dr.SetField(Resources.LimitStringColumn, item.GetPropertyValue("Alarm_LimitString").Truncate(131));
            // The item Type takes precedence, and InTouchType is used only when Type is null or
            // empty. The result is cut to the 4-character column.
            dr.SetField(Resources.AlarmTransitionColumn, GetTransitionState(string.IsNullOrEmpty(trueEventType) ? item.GetPropertyValue<string>("InTouchType", string.Empty) : trueEventType).Truncate(4));
            DateTime eventTime = DateTime.SpecifyKind(item.EventTime, DateTimeKind.Utc);
            dr.SetField(Resources.AlarmTimeColumn, eventTime);
            dr.SetField(Resources.AlarmTimeFracSecColumn, GetTimeFracSec(item.EventTime));
            dr.SetField(Resources.AlarmTimezoneoffsetColumn, item.GetPropertyValue("EventTimeUTCOffsetMins"));
            dr.SetField(Resources.AlarmDaylightadjustmentColumn, 0);
            dr.SetField(Resources.CauseDescriptionColumn, item.GetPropertyValue<string>("Comment", string.Empty).Truncate(131));
            dr.SetField(Resources.User1Column, item.GetPropertyValue<int?>("Severity", 0));
            dr.SetField(Resources.User2Column, item.GetPropertyValue<double?>("User2", null));
            dr.SetField(Resources.OperatorNodeColumn, item.GetPropertyValue("User_NodeName").Truncate(32));

            string opNameFromUserAccount = string.Empty;
            string domainFromUserAccount = string.Empty;

            // The first out value is the domain part and the second is the name part. The domain
            // goes to OperatorDomain and the name goes to OperatorName.
            item.GetUserAndDomain("User_Account", out domainFromUserAccount, out opNameFromUserAccount);
            dr.SetField(Resources.OperatorNameColumn, opNameFromUserAccount.Truncate(131));

            // An unparsable duration is stored as its raw text, cut to 17 characters. A missing
            // duration stays as returned by GetPropertyValue.
            dr.SetField(Resources.UnACKDurationColumn, GetUnAckDuration(item).Truncate(17));
            dr.SetField(Resources.CookieColumn, item.GetPropertyValue<int?>("Alarm_Cookie"));
            dr.SetField(Resources.OperatorFullNameColumn, item.GetPropertyValue("User_Name").Truncate(255));
            dr.SetField(Resources.OperatorDomainColumn, domainFromUserAccount.Truncate(155));

            // This must run after the mapped fields are set, because it fills User3 and Comment on
            // the same row.
            FillUnMappedAlarmEventDataRow(item, dr);
        }

        /// <summary>
        /// Gets the unacknowledged duration from the alarm event.
        /// </summary>
        /// <param name="item">The alarm event object</param>
        /// <returns>The unacknowledged duration</returns>
        private static string GetUnAckDuration(ArchestrAEvent item)
        {
            string unAckDuration = item.GetPropertyValue("Alarm_UnAckDurationMs");
            if (!string.IsNullOrEmpty(unAckDuration))
            {
                long actualValue = 0;

                // Only values that parse as long are reformatted, for example "90061001" becomes
                // "001 01:01:01.001".
                if (long.TryParse(unAckDuration, out actualValue))
                {
                    unAckDuration = ConvertMSToTimeFormat(actualValue);
                }
            }

            return unAckDuration;
        }

        /// <summary>
        /// Fills the event data row. Maps properties from ASB contract to database columns
        /// </summary>
        /// <param name="item">The alarm event</param>
        /// <param name="dr">The data row to be filled</param>
        private static void FillEventDataRow(ArchestrAEvent item, DataRow dr)
        {
            // The event GUID comes from the contract ID, not from a property, so every event row
            // gets one. It is upper-cased with the current culture, unlike the alarm GUID.
            dr.SetField(Resources.EventGuidColumn, item.ID.ToString().Replace("-", string.Empty).ToUpper(CultureInfo.CurrentCulture).Truncate(32));
            dr.SetField(Resources.ProviderNameColumn, item.GetPropertyValue<string>("Provider_NodeName", string.Empty).Truncate(32));
            dr.SetField(Resources.ProviderTypeColumn, item.GetPropertyValue<string>("Provider_System", string.Empty).Truncate(32));
            dr.SetField(Resources.GroupNameColumn, item.GetPropertyValue("Source_Area").Truncate(32));
            dr.SetField(Resources.TagNameColumn, item.GetPropertyValue("Source_ProcessVariable").Truncate(132));
            dr.SetField(Resources.EventPriorityColumn, item.GetPropertyValue<int?>("Priority", 0));
            DateTime eventTime = DateTime.SpecifyKind(item.EventTime, DateTimeKind.Utc);
            dr.SetField(Resources.EventTimeColumn, eventTime);
            dr.SetField(Resources.EventTimeFracSecColumn, GetTimeFracSec(item.EventTime));
            dr.SetField(Resources.EventTimeZoneOffSetColumn, item.GetPropertyValue("EventTimeUTCOffsetMins"));
            dr.SetField(Resources.EventDaylightAdjustmentColumn, 0);
            dr.SetField(Resources.User1Column, item.GetPropertyValue<int?>("Severity", 0));
            dr.SetField(Resources.EventTypeColumn, item.GetPropertyValue<string>("InTouchType", string.Empty).Truncate(4));
            dr.SetField(Resources.EventClassColumn, "Event");
            dr.SetField(Resources.EventValueColumn, FormatLimitValueString(item.GetPropertyValue("ValueString")));
            // Plain events have no limit, so the numeric limit is always DBNull. The previous
            // value is kept only as text in LimitString.
            dr.SetField(Resources.EventLimitColumn, DBNull.Value);
            dr.SetField(Resources.ValueStringColumn, item.GetPropertyValue("ValueString").Truncate(131));
            dr.SetField(Resources.LimitStringColumn, item.GetPropertyValue("PreviousValueString").Truncate(131));
            dr.SetField(Resources.OperatorNodeColumn, item.GetPropertyValue("User_NodeName").Truncate(32));
            dr.SetField(Resources.User2Column, item.GetPropertyValue<double?>("User2", null));

            string verifierName = item.GetPropertyValue("Verifier_Name");
            string verifierAccount = item.GetPropertyValue("Verifier_Account");

            string domainFromUserAccount = string.Empty;
            string opNameFromUserAccount = string.Empty;

            item.GetUserAndDomain("User_Account", out domainFromUserAccount, out opNameFromUserAccount);

            /* If verifier name and verifier account is not present, then User account(aka Logged in user) will hold the verifier */
            if (!string.IsNullOrEmpty(verifierName) && !string.IsNullOrEmpty(verifierAccount))
            {
                string verifierDomain = string.Empty;
                string verifierAccountName = string.Empty;
                item.GetUserAndDomain("Verifier_Account", out verifierDomain, out verifierAccountName);

                string fullName = item.GetPropertyValue("User_Name") + "," + verifierName;
                string opDomain = domainFromUserAccount + "," + verifierDomain;
                dr.SetField(Resources.OperatorFullNameColumn, fullName.Truncate(255));
                dr.SetField(Resources.OperatorDomainColumn, opDomain.Truncate(155));
                // OperatorName receives the name parts of the accounts joined by a comma, cut to
                // 32 characters.
                dr.SetField(Resources.OperatorNameColumn, (opNameFromUserAccount + "," + verifierAccountName).Truncate(32));
            }
            else
            {
                dr.SetField(Resources.OperatorFullNameColumn, item.GetPropertyValue("User_Name").Truncate(255));
                dr.SetField(Resources.OperatorDomainColumn, domainFromUserAccount.Truncate(155));
                dr.SetField(Resources.OperatorNameColumn, opNameFromUserAccount.Truncate(32));
            }

            FillUnMappedAlarmEventDataRow(item, dr);
        }

        /// <summary>
        /// Fills the unmapped alarm event data row. Prepares the unmapped values to concatenate and set the User3 column of Event and Alarms table.
        /// </summary>
        /// <param name="item">The alarm event object</param>
        /// <param name="dr">The data row to be filled</param>
        private static void FillUnMappedAlarmEventDataRow(ArchestrAEvent item, DataRow dr)
        {
            string unmappedPropertyData = string.Empty;

            PrepareUnMappedProperties(item, ref unmappedPropertyData);

            /* Trim the last ';' */
            if (!string.IsNullOrEmpty(unmappedPropertyData))
            {
                unmappedPropertyData = unmappedPropertyData.TrimEnd(';');
            }

            dr.SetField(Resources.User3Column, unmappedPropertyData.Truncate(131));
            // Comment goes to its own 255-character column, separately from the 131-character
            // CauseDescription used for alarms.
            dr.SetField(Resources.CommentColumn, item.GetPropertyValue<string>("Comment", string.Empty).Truncate(255));
        }

        /// <summary>
        /// Prepares the unmapped alarm event properties.
        /// </summary>
        /// <param name="item">The alarm event object</param>
        /// <param name="unmappedPropertyData">The packed unmapped properties to be filled</param>
        private static void PrepareUnMappedProperties(ArchestrAEvent item, ref string unmappedPropertyData)
        {
            string value = string.Empty;

            /* Exclude middleware reserved properties from unmapped table columns. Append extra properties if present */
            foreach (NamedValue property in item.Properties.Where(s => !mappedAlarmEventProperties.Any(p => p.Equals(s.Name, StringComparison.OrdinalIgnoreCase))))
            {
                value = item.GetPropertyValue(property.Name);
                if (!string.IsNullOrEmpty(value))
                {
                    // Entry format is name|element|length|value; for example a property P whose
                    // value is "abc" gives "P|<element>|3|abc;". The length prefix lets a reader
                    // split values that contain '|' or ';'.
                    string propertyData = property.Name + "|" + property.Value.ItemElementName + "|" + value.Length.ToString(CultureInfo.CurrentCulture) + "|" + value + ";";
                    // An entry that would push the total past 131 characters is skipped whole
                    // rather than cut. A later, shorter entry can still be added, so the order of
                    // packed entries is not guaranteed to be complete.
                    if (unmappedPropertyData.Length + propertyData.Length <= 131)
                    {
                        unmappedPropertyData += propertyData;
                    }
                }
            }
        }

        /// <summary>
        /// Formats the limit value string to double
        /// </summary>
        /// <param name="limitValueString">String to be converted</param>
        /// <returns>Double value </returns>
        private static double? FormatLimitValueString(string limitValueString)
        {
            double result;

            // Parsing uses the current culture. Infinity and NaN become null so that they are not
            // written to the numeric column.
            if (double.TryParse(limitValueString, out result))
            {
                if (double.IsNegativeInfinity(result) || double.IsPositiveInfinity(result) || double.IsNaN(result))
                {
                    return null;
                }

                return result;
            }

            bool boolValue;
            // Boolean text maps to a number: "True" gives 1.0 and "False" gives 0.0. Anything else
            // that does not parse gives null.
            if (bool.TryParse(limitValueString, out boolValue))
            {
                return Convert.ToDouble(boolValue);
            }

            return null;
        }

        /// <summary>
        /// Gets the alarms data table. Maps properties from ASB contract to database columns
        /// </summary>
        /// <param name="alarmEvents">The set of events</param>
        /// <returns>DataTable filled with Alarm events</returns>
        private static DataTable GetAlarmsDataTable(IEnumerable<ArchestrAEvent> alarmEvents)
        {
            // An empty set returns null instead of an empty table, and GetEventDataSet then leaves
            // the table out.
            if (alarmEvents.Count() == 0)
            {
                return null;
            }

            using (DataTable alarmTable = new DataTable(AlarmsTableName))
            {
                alarmTable.Locale = CultureInfo.CurrentCulture;
                try
                {
                    /* Add all required columns to Alarms table */
                    alarmTable.Columns.Add(Resources.AlarmGuidColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.AlarmHandleColumn, typeof(int));
                    alarmTable.Columns.Add(Resources.ProviderNameColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.ProviderTypeColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.GroupNameColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.TagNameColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.TagTypeColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.LoggingNodeColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.IsActiveColumn, typeof(bool));
                    alarmTable.Columns.Add(Resources.TimeDelayColumn, typeof(double));
                    alarmTable.Columns.Add(Resources.CauseDescriptionColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.AlarmClassColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.AlarmTypeColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.PriorityColumn, typeof(int));
                    alarmTable.Columns.Add(Resources.LimitColumn, typeof(double));
                    alarmTable.Columns.Add(Resources.AlarmValueColumn, typeof(double));
                    alarmTable.Columns.Add(Resources.LimitStringColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.ValueStringColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.AlarmTimeColumn, typeof(DateTime));
                    alarmTable.Columns.Add(Resources.AlarmTimeFracSecColumn, typeof(int));
                    alarmTable.Columns.Add(Resources.AlarmTimezoneoffsetColumn, typeof(int));
                    alarmTable.Columns.Add(Resources.AlarmDaylightadjustmentColumn, typeof(int));
                    alarmTable.Columns.Add(Resources.User1Column, typeof(double));
                    alarmTable.Columns.Add(Resources.User2Column, typeof(double));
                    alarmTable.Columns.Add(Resources.User3Column, typeof(string));
                    alarmTable.Columns.Add(Resources.OperatorNameColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.OperatorNodeColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.AlarmTransitionColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.AlarmStateColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.OutStandingACKsColumn, typeof(int));
                    alarmTable.Columns.Add(Resources.CommentColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.CookieColumn, typeof(int));
                    alarmTable.Columns.Add(Resources.UnACKDurationColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.OperatorFullNameColumn, typeof(string));
                    alarmTable.Columns.Add(Resources.OperatorDomainColumn, typeof(string));

                    foreach (ArchestrAEvent item in alarmEvents)
                    {
                        // Alarms without an Alarm_ID are logged and dropped, and the rest of the
                        // batch is still processed.
                        if (ValidateAlarmProperties(item) == false)
                        {
                            continue;
                        }

                        DataRow dataRow = alarmTable.NewRow();
                        FillAlarmDataRow(item, dataRow);
                        alarmTable.Rows.Add(dataRow);
                    }
                }
                catch
                {
                    throw;
                }

                return alarmTable;
            }
        }

        /// <summary>
        /// Gets the domain name from User account.
        /// </summary>
        /// <param name="userAccount">The user account to parse</param>
        /// <returns>The domain name if exists, else empty string</returns>
        private static string GetDomainName(string userAccount)
        {
            string domain = string.Empty;

            if (userAccount != null)
            {
                // Split always returns at least one element, so the result is the text before the
                // first backslash, or the whole account when there is no backslash.
                string[] splittedUserAccountWithDomain = userAccount.Split('\\');
                domain = splittedUserAccountWithDomain.Length > 0 ? splittedUserAccountWithDomain[0] : string.Empty;
            }

            return domain;
        }

        /// <summary>
        /// Gets the events data table. Maps properties from ASB contract to database columns
        /// </summary>
        /// <param name="events">The set of events</param>
        /// <returns>DataTable filled with non-Alarm events</returns>
        private static DataTable GetEventsDataTable(IEnumerable<ArchestrAEvent> events)
        {
            // Same empty-set rule as the alarms table: null is returned and the table is omitted
            // from the DataSet.
            if (events.Count() == 0)
            {
                return null;
            }

            using (DataTable eventTable = new DataTable(EventsTableName))
            {
                eventTable.Locale = CultureInfo.CurrentCulture;

                try
                {
                    /* Add all required columns to table  */
                    eventTable.Columns.Add(Resources.EventGuidColumn, typeof(string));
                    eventTable.Columns.Add(Resources.ProviderNameColumn, typeof(string));
                    eventTable.Columns.Add(Resources.ProviderTypeColumn, typeof(string));
                    eventTable.Columns.Add(Resources.GroupNameColumn, typeof(string));
                    eventTable.Columns.Add(Resources.TagNameColumn, typeof(string));
                    eventTable.Columns.Add(Resources.EventClassColumn, typeof(string));
                    eventTable.Columns.Add(Resources.EventTypeColumn, typeof(string));
                    eventTable.Columns.Add(Resources.EventStateColumn, typeof(string));
                    eventTable.Columns.Add(Resources.EventPriorityColumn, typeof(short));
                    eventTable.Columns.Add(Resources.EventValueColumn, typeof(double));
                    eventTable.Columns.Add(Resources.EventLimitColumn, typeof(double));
                    eventTable.Columns.Add(Resources.ValueStringColumn, typeof(string));
                    eventTable.Columns.Add(Resources.LimitStringColumn, typeof(string));
                    eventTable.Columns.Add(Resources.EventTimeColumn, typeof(DateTime));
                    eventTable.Columns.Add(Resources.EventTimeFracSecColumn, typeof(short));
                    eventTable.Columns.Add(Resources.EventTimeZoneOffSetColumn, typeof(short));
                    eventTable.Columns.Add(Resources.EventDaylightAdjustmentColumn, typeof(short));
                    eventTable.Columns.Add(Resources.OperatorNameColumn, typeof(string));
                    eventTable.Columns.Add(Resources.OperatorNodeColumn, typeof(string));
                    eventTable.Columns.Add(Resources.CommentColumn, typeof(string));
                    eventTable.Columns.Add(Resources.User1Column, typeof(double));
                    eventTable.Columns.Add(Resources.User2Column, typeof(double));
                    eventTable.Columns.Add(Resources.User3Column, typeof(string));
                    eventTable.Columns.Add(Resources.OperatorFullNameColumn, typeof(string));
                    eventTable.Columns.Add(Resources.OperatorDomainColumn, typeof(string));

                    foreach (ArchestrAEvent item in events)
                    {
                        DataRow dataRow = eventTable.NewRow();
                        FillEventDataRow(item, dataRow);
                        eventTable.Rows.Add(dataRow);
                    }
                }
                catch
                {
                    throw;
                }

                return eventTable;
            }
        }

        /// <summary>
        /// Gets the mapped alarm event properties collection.
        /// </summary>
        private static void GetMappedAlarmEventProperties()
        {
            // The list is static and shared by all instances. The early return keeps repeated
            // Initialize calls from adding duplicates.
            if (mappedAlarmEventProperties.Count > 0)
            {
                /* This method should be called only once */
                return;
            }

            mappedAlarmEventProperties.Add("Alarm_ID");
            mappedAlarmEventProperties.Add("Provider_NodeName");
            mappedAlarmEventProperties.Add("Provider_System");
            mappedAlarmEventProperties.Add("Source_Area");
            mappedAlarmEventProperties.Add("Source_ProcessVariable");
            mappedAlarmEventProperties.Add("Alarm_TagType");
            mappedAlarmEventProperties.Add("Alarm_Class");
            mappedAlarmEventProperties.Add("Alarm_Type");
            mappedAlarmEventProperties.Add("Alarm_State");
            mappedAlarmEventProperties.Add("Alarm_Acknowledged");
            mappedAlarmEventProperties.Add("Alarm_LimitString");
            mappedAlarmEventProperties.Add("ValueString");
            mappedAlarmEventProperties.Add("Severity");
            mappedAlarmEventProperties.Add("User_NodeName");
            mappedAlarmEventProperties.Add("User_Name");
            mappedAlarmEventProperties.Add("User_Account");
            // Names in this list are compared ignoring case when excluding properties from the
            // packed column, as properties are looked up.
            mappedAlarmEventProperties.Add("IntouchType");
            mappedAlarmEventProperties.Add("Alarm_UnAckDurationMs");
            mappedAlarmEventProperties.Add("Comment");
            mappedAlarmEventProperties.Add("Alarm_Cookie");
            mappedAlarmEventProperties.Add("ID");
            mappedAlarmEventProperties.Add("Priority");
            mappedAlarmEventProperties.Add("IsAlarm");
        }

        /// <summary>
        /// Returns the generic-type property value from event contract, supporting old and new property name.
        /// </summary>
        /// <typeparam name="TPropertyType">The property type</typeparam>
        /// <param name="item">The event contract</param>
        /// <param name="newProperty">The new property name</param>
        /// <param name="oldProperty">The old property name</param>
        /// <returns>The property value of TPropertyType or default(TPropertyType)</returns>
        private static TPropertyType GetPropertyValue<TPropertyType>(ArchestrAEvent item, string newProperty, string oldProperty = null)
        {
            /* First get the new property which may be renamed from the old property, if not then try the old one */
            TPropertyType value = item.GetPropertyValue<TPropertyType>(newProperty);

            // For a non-nullable value type the value is never null, so the old name is consulted
            // only for reference or nullable types.
            if (value == null && oldProperty != null)
            {
                /* Get value from old property */
                value = item.GetPropertyValue<TPropertyType>(oldProperty);
            }

            return value;
        }

        /// <summary>
        /// Gets the first 6 decimal places from DateTime format
        /// </summary>
        /// <param name="dateTime">The DateTime format</param>
        /// <returns>The first 6 decimal places from DateTime</returns>
        private static int GetTimeFracSec(DateTime dateTime)
        {
            // "ffffff" gives the microsecond digits, and dividing by 100 keeps the first four. For
            // example a time ending in .1234567 s yields "123456", which becomes 1234.
            string fractionDigits = dateTime.ToString("ffffff", CultureInfo.CurrentCulture);

            return string.IsNullOrWhiteSpace(fractionDigits) ? 0 : int.Parse(fractionDigits, CultureInfo.CurrentCulture) / 100;
        }

        /// <summary>
        /// Gets the transition state from the InTouchTrueEventType enum value.
        /// </summary>
        /// <param name="message">The enum type value. Refer: EventMessageMap.json</param>
        /// <returns>The database equivalent enum value</returns>
        private static string GetTransitionState(string message)
        {
            string convertedType = message;
            // Only the segment after the last '.' is matched, for example "X.Set" becomes "ALM".
            // An unmatched value is returned unchanged and truncated by the caller.
            string[] words = message.Split('.');

            switch (words.LastOrDefault())
            {
                case "Set":
                    convertedType = "ALM";
                    break;
                case "Clear":
                    convertedType = "RTN";
                    break;
                case "Acknowledged":
                    convertedType = "ACK";
                    break;
            }

            return convertedType;
        }

        /// <summary>
        /// Validates the type and return false if the type is empty or Null
        /// </summary>
        /// <param name="item">Alarm instance</param>
        /// <returns>True if all the properties are not empty, false otherwise</returns>
        private static bool ValidateAlarmProperties(ArchestrAEvent item)
        {
            /* Existing alarm total supporting properties: Type, ID, Provider_NodeName, Provider_System, Source_Area, 
                Source_ConditionVariable, Source_ProcessVariable, Alarm_TagType, Alarm_Class, Alarm_Type, Alarm_State, Alarm_Acknowledged, 
                Alarm_IsSilenced, Alarm_LimitString, ValueString, Priority, Severity, User_NodeName, User_Name, User_Account, 
                IntouchType, Alarm_UnAckDurationMs, Alarm_ID, Comment, Alarm_Cookie, TestsignalMode, Provider_System, AlarmHandle */
            ArchestrALogger logger = ArchestrALogger.GetInstance(Resources.LoggerIdentity);

            // Alarm_ID is the only mandatory property because it feeds the alarm GUID column.
            if (CheckMandatoryPropertyExists(item, logger, "Alarm_ID") == false)
            {
                return false;
            }

            return true;
        }
    }
}
