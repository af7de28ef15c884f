/*
 * Tests the object extension methods for number conversion, formatting and non-generic sequences,
 * switching the UI culture where a result depends on it.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Threading;
using DevComponents.WPF.Controls;
using Xunit;

namespace DevComponents.WPF.Controls.Tests
{
    public class ObjectExtensionsTests
    {
        /// <summary>
        /// The finally puts the old UI culture back even when an assertion fails, so no other test
        /// runs under it.
        /// </summary>
        private static void WithCulture(string name, Action action)
        {
            var old = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(name);
            try { action(); }
            finally { Thread.CurrentThread.CurrentUICulture = old; }
        }

        [Fact]
        public void ToDoubleParsesWithTheUICultureAndFallsBackToEnglish()
        {
            WithCulture("de-DE", () =>
            {
                // Under de-DE the comma is the decimal separator, so 1,5 reads as 1.5.
                Assert.Equal(1.5, "1,5".ToDouble());
                // de-DE's Float style takes no group separator, so only the en-US fallback reads this.
                Assert.Equal(2.25, "2.25".ToDouble());
            });
            Assert.Equal(3.0, 3.ToDouble());
        }

        [Fact]
        public void ToDoubleThrowsOnNullAndOnText()
        {
            // Null throws InvalidOperationException, while text that no culture parses throws
            // FormatException.
            Assert.Throws<InvalidOperationException>(() => ((object)null).ToDouble());
            Assert.Throws<FormatException>(() => "abc".ToDouble());
        }

        [Fact]
        public void ToStringFormatsCompositeAndPlainFormats()
        {
            WithCulture("en-US", () =>
            {
                // A format holding {0} is used as a composite format, while one without braces,
                // such as N2, is a plain format.
                Assert.Equal("Total: 1,234.50", ((object)1234.5).ToString("Total: {0:N2}"));
                Assert.Equal("Row 0 = 5", ((object)5).ToString("Row 0 = {0}"));
                Assert.Equal("1,234.50", ((object)1234.5).ToString("N2"));
                Assert.Null(((object)null).ToString("N2"));
            });
        }

        [Fact]
        public void EnumerableHelpersWorkOnANonGenericSequence()
        {
            IEnumerable items = new ArrayList { "a", "b", "c" };
            // These helpers take a plain IEnumerable, so an ArrayList works.
            Assert.Equal("b", items.GetItemAt(1));
            Assert.Equal(3, items.Count());
            Assert.True(items.HasItems());
            Assert.False(new ArrayList().HasItems());
        }
    }
}
