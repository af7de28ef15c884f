/*
 * Tests that enum value validation accepts bit combinations only for a Flags enum.
 */
using System;
using DevComponents.WPF.Controls;
using Xunit;

namespace DevComponents.WPF.Controls.Tests
{
    public class TypeExtensionsTests
    {
        [Flags]
        private enum Sides { None = 0, Left = 1, Top = 2, Right = 4 }

        private enum Color { Red, Green }

        [Fact]
        public void IsValidEnumValueAcceptsFlagCombinationsOnlyForFlagsEnums()
        {
            Assert.True(typeof(Sides).IsValidEnumValue(Sides.Left | Sides.Right));
            Assert.True(typeof(Sides?).IsValidEnumValue(Sides.Top));
            // 6 is Top | Right, which is a valid combination.
            Assert.True(typeof(Sides).IsValidEnumValue(6));
            // 8 sets no defined bit.
            Assert.False(typeof(Sides).IsValidEnumValue((Sides)8));
            Assert.False(typeof(Color).IsValidEnumValue((Color)3));
            // Left is 1, and Color also has 1 as Green, but a value of another enum type is still
            // rejected.
            Assert.False(typeof(Color).IsValidEnumValue(Sides.Left));
        }
    }
}
