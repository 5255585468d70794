/*
 * Tests for DynamicEntity, the by-name view of an object made with ToDynamicEntity or of an array,
 * and for DynamicEntityUtil, which turns it back into objects. Order supplies an enum with a
 * matching Specified flag, a DateTime, a struct, and nested single and array Address values, so
 * the tests can cover conversion in SetValue, change states and reset, null array elements,
 * rejected input, and writing nested, grown and changed-only values.
 */
using System;
using System.Collections.Generic;
using Renlerio.MPC.Utilities.DynamicServiceProxy;
using Xunit;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy.Tests
{
    public class DynamicEntityTests
    {
        public enum Colour
        {
            Red,
            Green,
            Blue
        }

        public class Address
        {
            public string City { get; set; }
        }

        public class Order
        {
            public Colour Colour { get; set; }

            /// <summary>
            /// The first test expects SetValue on Colour to turn this flag to true.
            /// </summary>
            public bool ColourSpecified { get; set; }

            public DateTime Placed { get; set; }

            public int Quantity { get; set; }

            public Guid Reference { get; set; }

            public string Note { get; set; }

            public Address Address { get; set; }

            public Address[] Addresses { get; set; }
        }

        [Fact]
        public void SetValueConvertsToThePropertyTypeAndMarksItSpecified()
        {
            DynamicEntity entity = new Order().ToDynamicEntity();

            entity.SetValue("Colour", "Blue");
            Assert.Equal(Colour.Blue, entity.GetValue("Colour"));
            Assert.Equal(true, entity.GetValue("ColourSpecified"));
            // Red, Green and Blue are numbered 0, 1 and 2, so 1 must give Green, just as the name
            // "Blue" gave Blue.
            entity.SetValue("Colour", 1);
            Assert.Equal(Colour.Green, entity.GetValue("Colour"));
            entity.SetValue("Placed", "2024-05-06T07:08:09");
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), entity.GetValue("Placed"));
            Assert.Equal(DynamicPropertyState.Modified, entity.GetProperty("Placed").State);

            // Reset brings back the held value, default(DateTime) here because the Order was new,
            // and the Unchanged state.
            entity.GetProperty("Placed").ResetProperty();
            Assert.Equal(default(DateTime), entity.GetValue("Placed"));
            Assert.Equal(DynamicPropertyState.Unchanged, entity.GetProperty("Placed").State);
        }

        [Fact]
        public void SettingAStructValueComparesItWithTheHeldOne()
        {
            Guid reference = Guid.NewGuid();
            DynamicEntity entity = new Order { Reference = reference }.ToDynamicEntity();

            // A boxed equal Guid is a different object, so Unchanged shows values are compared by
            // Equals, not by reference.
            entity.SetValue("Reference", reference);
            Assert.Equal(DynamicPropertyState.Unchanged, entity.GetProperty("Reference").State);
            entity.SetValue("Reference", Guid.NewGuid());
            Assert.Equal(DynamicPropertyState.Modified, entity.GetProperty("Reference").State);
        }

        [Fact]
        public void ArrayWithANullElementWrapsEachElementInAWritableCollection()
        {
            // The null element stays as an entity with a null SourceObject instead of being
            // dropped, so index 1 still matches the second order.
            var entity = new DynamicEntity(new Order[] { null, new Order { Quantity = 3 } });

            Assert.Null(entity.ArrayValues[0].SourceObject);
            Assert.Equal(3, entity.ArrayValues[1].GetValue("Quantity"));
            Assert.False(((ICollection<DynamicProperty>)entity.ArrayValues[1].Properties).IsReadOnly);
        }

        [Fact]
        public void SetValueRejectsAWrongTypeAndAnUnknownName()
        {
            DynamicEntity entity = new Order().ToDynamicEntity();

            // Text that does not fit an int gives InvalidOperationException, while an unknown
            // property name gives ArgumentException.
            Assert.Throws<InvalidOperationException>(() => entity.SetValue("Quantity", "many"));
            Assert.Throws<ArgumentException>(() => entity.SetValue("Missing", 1));
        }

        [Fact]
        public void CreateObjectBuildsNestedValuesAndGrownLists()
        {
            // Address must be non-null so GetDynamicValue has an object to edit; Addresses starts
            // null, and adding one element yields a one-element array.
            DynamicEntity entity = new Order { Address = new Address() }.ToDynamicEntity();

            entity.GetDynamicValue("Address").SetValue("City", "Oslo");
            entity.AddDynamicValueToList("Addresses").SetValue("City", "Bergen");
            var order = (Order)DynamicEntityUtil.CreateObjectFromDynamicEntity(entity, typeof(Order));

            // Nested values are also reachable by a dotted key.
            Assert.Equal("Oslo", entity.Properties["Address.City"]);
            Assert.Equal("Oslo", order.Address.City);
            Assert.Equal("Bergen", Assert.Single(order.Addresses).City);
        }

        [Fact]
        public void PopulateObjectWritesOnlyChangedProperties()
        {
            DynamicEntity entity = new Order { Quantity = 1, Note = "source" }.ToDynamicEntity();
            // Only Quantity becomes Modified, so Populate writes 5 and leaves the target's own
            // Note in place.
            entity.SetValue("Quantity", 5);
            var target = new Order { Quantity = 2, Note = "target" };

            DynamicEntityUtil.PopulateObjectFromDynamicEntity(entity, target);

            Assert.Equal(5, target.Quantity);
            Assert.Equal("target", target.Note);
        }
    }
}
