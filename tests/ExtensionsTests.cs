/*
 * Exercises the event extension helpers: typed property lookup with optional defaults, domain and
 * user splitting, truncation, the log line layout and the duration format.
 */
namespace EventStorage.Tests
{
    using System;
    using System.Globalization;
    using System.Threading;
    using ArchestrAEvents.EventStorage.Contract;
    using Xunit;

    [Collection("serial")]
    public class ExtensionsTests
    {
        [Fact]
        public void TypedValuesFallBackToTheDefaultOnlyWhenAskedTo()
        {
            var item = TestEvents.Make(null, "Count=abc", "Level=12", "IsAlarm=True");

            // The text abc cannot convert to int, so the default comes back; without a default the
            // FormatException escapes.
            Assert.Equal(7, item.GetPropertyValue<int>("Count", 7));
            Assert.Throws<FormatException>(() => item.GetPropertyValue<int>("Count"));
            // Lookup ignores case, and a nullable target type still gets the converted value.
            Assert.Equal(12, item.GetPropertyValue<int?>("level", null));
            Assert.True(item.GetPropertyValue<bool>("IsAlarm", false));
            Assert.Equal(3, item.GetPropertyValue<int>("Missing", 3));
            Assert.Null(item.GetPropertyValue("Missing"));
            // A whitespace-only name is rejected as if it were null.
            Assert.Throws<ArgumentNullException>(() => item.GetProperty(" "));
        }

        [Fact]
        public void UserAndDomainSplitAtTheOneBackslash()
        {
            var item = TestEvents.Make(null, "A=PLANT\\jsmith", "B=jsmith", "C=X\\Y\\Z");
            string domain, user;

            item.GetUserAndDomain("A", out domain, out user);
            Assert.Equal(new[] { "PLANT", "jsmith" }, new[] { domain, user });
            item.GetUserAndDomain("B", out domain, out user);
            // Without a backslash, the whole value is the user and the domain is empty.
            Assert.Equal(new[] { string.Empty, "jsmith" }, new[] { domain, user });
            item.GetUserAndDomain("C", out domain, out user);
            // With two or more backslashes, both domain and user come back empty.
            Assert.Equal(new[] { string.Empty, string.Empty }, new[] { domain, user });
        }

        [Fact]
        public void TruncateCutsOnlyLongerText()
        {
            Assert.Equal("abc", "abcdef".Truncate(3));
            Assert.Equal("ab", "ab".Truncate(3));
            Assert.Null(((string)null).Truncate(3));
            // A length of 0 leaves the text whole rather than emptying it.
            Assert.Equal("abcdef", "abcdef".Truncate(0));
        }

        [Fact]
        public void LogStringAndDurationFormat()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // The invariant culture pins the date format inside the log line; the old culture is
            // restored in finally.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var item = TestEvents.Make("Alarm.Set", "A=1", "B=x");
                item.EventTime = new DateTime(2026, 1, 2, 3, 4, 5);
                item.Area = "Area1";
                item.Priority = 500;

                string line = item.ToLogString();
                // The layout after the leading timestamp is: ::, Guid, event time, two empty
                // fields, area, type, priority, 0, then each property as Name=Value followed by |.
                string expected = "::" + item.Id.ToString("N").ToUpperInvariant() + ",01/02/2026 03:04:05,,,Area1,Alarm.Set,500,0,Properties:{A=1|B=x|}";
                Assert.EndsWith(expected, line);
                // Whatever precedes the fixed part must parse as a date and time.
                DateTime.Parse(line.Substring(0, line.Length - expected.Length), CultureInfo.InvariantCulture);
                Assert.Equal(string.Empty, Extensions.ToLogString(null));

                Assert.Equal("001 01:01:01.001", EventStorageDatabaseConnectionCache.ConvertMSToTimeFormat(90061001));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
