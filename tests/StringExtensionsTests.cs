/*
 * Tests the string number helpers, where IsNumber tells whether text parses as a numeric type and
 * ToNumber returns the value or null. The helpers strip composite-format text before parsing and
 * accept empty text only for nullable targets.
 */
using System;
using System.Globalization;
using System.Threading;
using DevComponents.WPF.Controls;
using Xunit;

namespace DevComponents.WPF.Controls.Tests
{
    public class StringExtensionsTests
    {
        // The integer types parse with the thread culture, decimal and double with the UI culture.
        private static void InEnglish(Action action)
        {
            var thread = Thread.CurrentThread;
            var oldCulture = thread.CurrentCulture;
            var oldUICulture = thread.CurrentUICulture;
            // Both cultures are set because the helpers read different ones.
            thread.CurrentCulture = thread.CurrentUICulture = new CultureInfo("en-US");
            try { action(); }
            finally
            {
                thread.CurrentCulture = oldCulture;
                thread.CurrentUICulture = oldUICulture;
            }
        }

        [Fact]
        public void IntegerTypesRejectDecimalTextThatDecimalTypesAccept()
        {
            InEnglish(() =>
            {
                Assert.True("42".IsNumber(typeof(int)));
                // The integer check rejects the decimal point that the decimal type accepts below.
                Assert.False("1.5".IsNumber(typeof(int)));
                Assert.False("1.5".IsNumber(true));
                Assert.True("1.5".IsNumber(typeof(decimal)));

                Assert.Equal(42, "42".ToNumber<int>());
                // A failed parse gives null instead of throwing.
                Assert.Null("1.5".ToNumber(typeof(int)));
                Assert.Equal(1.5m, "1.5".ToNumber(typeof(decimal)));
                Assert.Equal(-3.25, "-3.25".ToNumber<double>());
            });
        }

        [Fact]
        public void CompositeFormatTextIsStrippedBeforeParsing()
        {
            InEnglish(() =>
            {
                const string format = "$ {0:N2} USD";
                // The literal text around {0} is removed first, which leaves 1,234.50, and that
                // must parse to 1234.5.
                Assert.True("$ 1,234.50 USD".IsNumber(typeof(double), format));
                Assert.Equal(1234.5, "$ 1,234.50 USD".ToNumber(typeof(double), format));
                Assert.Equal(7, "Qty: 7".ToNumber(typeof(int), "Qty: {0}"));
                Assert.True("Qty: 7".IsNumber(true, "Qty: {0}"));
            });
        }

        [Fact]
        public void EmptyTextIsANullValueOnlyForNullableTypes()
        {
            InEnglish(() =>
            {
                // Empty text counts as a null value for int?, but not for int.
                Assert.True("".IsNumber(typeof(int?)));
                Assert.False("".IsNumber(typeof(int)));
                Assert.Null("".ToNumber(typeof(decimal?)));
                Assert.Null("".ToNumber<int?>());
                Assert.Equal(5, "5".ToNumber<int?>());
            });
        }

        [Fact]
        public void NonNumbersAreRejected()
        {
            InEnglish(() =>
            {
                Assert.False("abc".IsNumber());
                Assert.False("abc".IsNumber(typeof(double)));
                // 300 is numeric but outside byte's range of 0 to 255.
                Assert.False("300".IsNumber(typeof(byte)));
                Assert.Null("abc".ToNumber(typeof(long)));
                // Trailing letters make the text invalid, so even a nullable target gives null.
                Assert.Null("12abc".ToNumber(typeof(decimal?)));
            });
        }

        [Fact]
        public void NonNumericTypesThrow()
        {
            // A non-numeric type throws ArgumentException instead of giving false or null, and
            // this holds for a nullable one too.
            Assert.Throws<ArgumentException>(() => "1".IsNumber(typeof(string)));
            Assert.Throws<ArgumentException>(() => "1".ToNumber(typeof(bool)));
            Assert.Throws<ArgumentException>(() => "1".ToNumber(typeof(DateTime?)));
        }
    }
}
