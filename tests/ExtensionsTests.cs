/*
 * Calls Extensions directly: an enum is set from the lowercase name "green", and a missing
 * property reads as 0 for int unless throwException is true, in which case it throws
 * ArgumentException.
 */
using System;
using Renlerio.MPC.Utilities.DynamicServiceProxy;
using Xunit;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void SetPropertyValueSetsAnEnumByItsName()
        {
            var order = new DynamicEntityTests.Order();

            order.SetPropertyValue("Colour", "green");

            Assert.Equal(DynamicEntityTests.Colour.Green, order.Colour);
        }

        [Fact]
        public void GetPropertyValueThrowsForAMissingNameOnlyWhenAsked()
        {
            var order = new DynamicEntityTests.Order { Quantity = 3 };

            Assert.Equal(3, order.GetPropertyValue<int>("Quantity"));
            Assert.Equal(0, order.GetPropertyValue<int>("Missing"));
            Assert.Throws<ArgumentException>(() => order.GetPropertyValue<int>("Missing", true));
        }
    }
}
