/*
 * Exercises the reflection helpers through xUnit facts grouped by area: parsing lambda text into
 * expressions and delegates, mapping members to the fields that store them, a dynamic object that
 * holds overloaded delegates, copying values between objects by member name, type queries, and
 * generated interface proxies. The interfaces, classes and structs at the top are fixtures only.
 * Each fact builds its own instances, so no state is shared between tests. Several fixtures are
 * shaped to reach one edge case, such as a computed property with no backing field, a write-only
 * property, a generic method or a struct that holds a reference.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using Universal.Common.Reflection;
using Universal.Common.Reflection.Emit.Extensions;
using Universal.Common.Reflection.Extensions;
using Xunit;

namespace UnitTests
{
    public interface IShape
    {
        int Width { get; set; }
        string Name { get; set; }
        int Area();
    }

    /// <summary>
    /// Inherits IShape, so listing its public properties has to walk the base interface, and the
    /// inherited members come first.
    /// </summary>
    public interface IColouredShape : IShape
    {
        string Colour { get; set; }
    }

    public class Shape : IShape
    {
        public int Width { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Squares Width, so a width of 3 gives 9 in the forwarding proxy test, while value-type
        /// proxies throw instead of running it.
        /// </summary>
        public int Area() => Width * Width;
    }

    /// <summary>
    /// Mixes public fields and auto-properties so ResolveFields is checked on both; Computed has no
    /// backing field and is the case expected to throw.
    /// </summary>
    public class Item
    {
        public int Count;
        public string Label { get; set; }
        public double Price;
        public string Computed { get { return Label + "!"; } }
    }

    /// <summary>
    /// Adds a field on a subclass so that a projection mixing members declared on two types can be
    /// tested.
    /// </summary>
    public class DerivedItem : Item
    {
        public int Extra;
    }

    /// <summary>
    /// Each member covers one Bind case: a pre-created object (Main), a pre-created list (Items), a
    /// null object field (Spare), a null object property (Extra), a null list (More), lists whose
    /// elements are converted (Tags, Sizes) and a struct (Corner).
    /// </summary>
    public class Basket
    {
        public Item Main = new Item();
        public List<Item> Items { get; set; } = new List<Item>();
        public Item Spare;
        public Item Extra { get; set; }
        public List<Item> More;
        public List<string> Tags = new List<string>();
        public List<long> Sizes = new List<long>();
        public Point Corner;
    }

    /// <summary>
    /// Adds member kinds the value-type proxy must handle: an interface-typed reference, an enum, a
    /// struct, a setter with no getter and a generic method.
    /// </summary>
    public interface IRich : IShape
    {
        IShape Inner { get; set; }
        DayOfWeek Day { get; set; }
        Point Corner { get; set; }
        int WriteOnly { set; }
        T Echo<T>(T value);
    }

    public class RichShape : Shape, IRich
    {
        public IShape Inner { get; set; }
        public DayOfWeek Day { get; set; }
        public Point Corner { get; set; }
        /// <summary>
        /// The setter discards its value; the member exists so that proxies meet a property that
        /// cannot be read.
        /// </summary>
        public int WriteOnly { set { } }
        public T Echo<T>(T value) => value;
    }

    public interface IIndexed
    {
        int this[int index] { get; set; }
        T Echo<T>(T value);
    }

    public class Indexed : IIndexed
    {
        /// <summary>
        /// Two slots, so only indexes 0 and 1 are valid.
        /// </summary>
        private readonly int[] values = new int[2];
        public int this[int index] { get => values[index]; set => values[index] = value; }
        public T Echo<T>(T value) => value;
    }

    /// <summary>
    /// Two const fields and one static readonly field; GetConstants is expected to return the const
    /// values only.
    /// </summary>
    public class Constants
    {
        public const int Answer = 42;
        public const string Greeting = "hi";
        public static readonly int NotConstant = 1;
    }

    /// <summary>
    /// Point holds only int fields and is blittable; Named holds a string reference and is neither
    /// blittable nor pinnable.
    /// </summary>
    public struct Point { public int X; public int Y; }
    public struct Named { public int X; public string Name; }

    public class ExpressionTests
    {
        [Fact]
        public void LambdaTextBecomesWorkingDelegates()
        {
            // The text uses the expression node names AndAlso and OrElse rather than C# operators;
            // the type of x comes from the delegate's type argument.
            var check = "x => (x.Count > 1) AndAlso (x.Label == \"a\")".ToDelegate<Func<Item, bool>>();
            Assert.True(check(new Item { Count = 2, Label = "a" }));
            Assert.False(check(new Item { Count = 1, Label = "a" }));

            // Parentheses group the right side: 1 + (3 * 2) gives 7.
            Assert.Equal(7, "(x, y) => x + (y * 2)".ToDelegate<Func<int, int, int>>()(1, 3));
            // With x typed double, 3.0 / 2 gives 1.5 rather than an integer quotient.
            Assert.Equal(1.5, "x => x / 2".ToDelegate<Func<double, double>>()(3.0));
            Assert.Equal(3.75, "x => x * 2.5".ToDelegate<Func<double, double>>()(1.5));
            Assert.True("x => x OrElse False".ToDelegate<Func<bool, bool>>()(true));
            // An empty parameter list is accepted for a parameterless delegate.
            Assert.Equal(5, "() => 5".ToDelegate<Func<int>>()());

            // This overload takes the parameter type directly; the body of p.Price >= 10.5 is a
            // GreaterThanOrEqual node returning bool.
            LambdaExpression lambda = "p => p.Price >= 10.5".ToLambdaExpression(typeof(Item));
            Assert.Equal(typeof(bool), lambda.ReturnType);
            Assert.Equal(ExpressionType.GreaterThanOrEqual, lambda.Body.NodeType);
        }

        [Fact]
        public void MalformedLambdaTextIsRejected()
        {
            // Text with no arrow, or with more parameters than types supplied, is an
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => ExpressionUtility.DeserializeLambdaExpression("x + 1", typeof(int)));
            Assert.Throws<ArgumentException>(() => ExpressionUtility.DeserializeLambdaExpression("(x, y) => x + y", typeof(int)));
            // An unknown name such as z, or a chain of two operators without parentheses, throws
            // NotImplementedException instead.
            Assert.Throws<NotImplementedException>(() => ExpressionUtility.DeserializeLambdaExpression("x => x + z", typeof(int)));
            Assert.Throws<NotImplementedException>(() => ExpressionUtility.DeserializeLambdaExpression("x => x + 1 + 2", typeof(int)));
            // Predicate<int> is expected to be refused as the target delegate type.
            Assert.Throws<ArgumentException>(() => "x => x".ToDelegate<Predicate<int>>());
        }

        [Fact]
        public void ResolveFieldsMapsMembersToStoringFields()
        {
            // A field resolves to itself; an auto-property resolves to its compiler-generated
            // backing field, named <Label>k__BackingField.
            Assert.Equal(new[] { "Main" }, ExpressionUtility.ResolveFields<Basket>(x => x.Main).Select(f => f.Name));
            Assert.Equal(new[] { "Count" }, ExpressionUtility.ResolveFields<Item>(x => x.Count).Select(f => f.Name));
            Assert.Equal(new[] { "<Label>k__BackingField" }, ExpressionUtility.ResolveFields<Item>(x => x.Label).Select(f => f.Name));
            // An anonymous-type projection yields one field per member, in projection order.
            Assert.Equal(new[] { "Price", "<Label>k__BackingField" }, ExpressionUtility.ResolveFields<Item>(x => new { x.Price, x.Label }).Select(f => f.Name));

            // Computed has only a getter with no backing field, so it cannot be resolved.
            Assert.Throws<InvalidOperationException>(() => ExpressionUtility.ResolveFields<Item>(x => x.Computed));
            // Mixing Extra, declared on DerivedItem, with Count, declared on Item, is expected to
            // throw.
            Assert.Throws<ArgumentException>(() => ExpressionUtility.ResolveFields<DerivedItem>(x => new { x.Extra, x.Count }));
            // A computed expression rather than a member access cannot be resolved.
            Assert.Throws<ArgumentException>(() => ExpressionUtility.ResolveFields<Item>(x => x.Count + 1));

            Assert.Equal("<Label>k__BackingField", typeof(Item).GetProperty("Label").GetBackingField().Name);
            // GetBackingField returns null rather than throwing when no backing field exists.
            Assert.Null(typeof(Item).GetProperty("Computed").GetBackingField());
        }
    }

    public class MutableObjectTests
    {
        [Fact]
        public void FieldsAndOverloadedDelegates()
        {
            // Typed dynamic so member assignments and calls go through the runtime binder.
            dynamic mutable = new MutableObject();
            mutable.Size = 3;
            // Assigning delegates under one name keeps each signature as a separate overload, and
            // a call picks the one whose parameter types fit its arguments.
            mutable.Describe = new Func<int, string>(n => "int " + n);
            mutable.Describe = new Func<string, string>(s => "string " + s);
            mutable.Describe = new Func<int, int, string>((a, b) => "pair " + (a + b));

            Assert.Equal(3, mutable.Size);
            Assert.Equal("int 4", mutable.Describe(4));
            Assert.Equal("string x", mutable.Describe("x"));
            Assert.Equal("pair 5", mutable.Describe(2, 3));

            // Assigning with an existing signature replaces only that overload.
            mutable.Describe = new Func<int, string>(n => "new " + n);
            Assert.Equal("new 4", mutable.Describe(4));

            // The clone has its own storage: changing Size on it leaves the original at 3.
            dynamic clone = ((MutableObject)mutable).Clone();
            clone.Size = 9;
            Assert.Equal(3, mutable.Size);
            // Reading an unset name fails, as do calls with a double, which no stored overload
            // takes, or with null.
            Assert.Throws<RuntimeBinderException>(() => mutable.Missing);
            Assert.Throws<RuntimeBinderException>(() => mutable.Describe(1.5));
            Assert.Throws<RuntimeBinderException>(() => mutable.Describe(null));
        }

        [Fact]
        public void DelegateKeysCompareBySignature()
        {
            // Keys built from a List and from an array compare equal, so equality depends on the
            // type contents, not the collection instance.
            var key = new DelegateKey("Add", typeof(int), new List<Type> { typeof(int), typeof(int) });
            var same = new DelegateKey("Add", typeof(int), new[] { typeof(int), typeof(int) });
            var other = new DelegateKey("Add", typeof(int), new[] { typeof(int), typeof(long) });

            Assert.True(key == same);
            Assert.Equal(key.GetHashCode(), same.GetHashCode());
            Assert.True(key != other);
            // The overloaded == returns false against null rather than throwing.
            Assert.False(key == null);
            // HasSameSignature needs exact types, while HasMatchingSignature also accepts implicit
            // conversions, so short fits int but long does not.
            Assert.True(key.HasSameSignature(new[] { typeof(int), typeof(int) }));
            Assert.False(key.HasSameSignature(new[] { typeof(short), typeof(int) }));
            Assert.True(key.HasMatchingSignature(new[] { typeof(short), typeof(int) }));
            Assert.False(key.HasMatchingSignature(new[] { typeof(long), typeof(int) }));
        }
    }

    public class BindTests
    {
        [Fact]
        public void BindCopiesMatchingMembersAndConvertsDynamicValues()
        {
            var basket = new Basket();
            // Copies members by name from an anonymous object: nested anonymous objects fill Item
            // values and the array becomes a list of Items.
            basket.Bind(new
            {
                Main = new { Count = 2, Label = "main" },
                Items = new[] { new { Count = 1, Label = "a" }, new { Count = 5, Label = "b" } }
            });
            Assert.Equal(2, basket.Main.Count);
            Assert.Equal("main", basket.Main.Label);
            Assert.Equal(new[] { "a", "b" }, basket.Items.Select(i => i.Label));
            Assert.Equal(5, basket.Items[1].Count);

            // A null source member (Main) leaves the target unchanged, null targets (Spare, Extra,
            // More) receive new instances, int elements become long for Sizes, and an anonymous
            // object fills the struct Corner.
            basket.Bind(new
            {
                Main = (Shape)null,
                Spare = new { Count = 3 },
                Extra = new { Label = "extra" },
                More = new[] { new { Count = 4 } },
                Tags = new[] { "a", "b" },
                Sizes = new[] { 1, 2 },
                Corner = new { X = 6, Y = 7 }
            });
            Assert.Equal(2, basket.Main.Count);
            Assert.Equal(3, basket.Spare.Count);
            Assert.Equal("extra", basket.Extra.Label);
            Assert.Equal(4, basket.More.Single().Count);
            Assert.Equal(new[] { "a", "b" }, basket.Tags);
            Assert.Equal(new[] { 1L, 2L }, basket.Sizes);
            Assert.Equal(7, basket.Corner.Y);

            // An ExpandoObject source is read through its dynamic members; the long 7 is converted
            // to the int field Count.
            dynamic source = new ExpandoObject();
            source.Count = 7L;
            source.Label = "expando";
            var item = new Item();
            item.Bind((object)source);
            Assert.Equal(7, item.Count);
            Assert.Equal("expando", item.Label);
        }

        [Fact]
        public void BindFromBindToAndCollections()
        {
            var target = new Item();
            // BindFrom copies from the argument into the receiver, while BindTo copies the other
            // way.
            target.BindFrom(new Item { Count = 1, Label = "from" });
            Assert.Equal("from", target.Label);

            var other = new Item();
            new { Count = 4, Price = 2.5 }.BindTo(other);
            Assert.Equal(4, other.Count);
            Assert.Equal(2.5, other.Price);

            ICollection<Item> items = new List<Item> { new Item() };
            // The result holds exactly two items labelled x and y, so the pre-existing item does
            // not remain as a third.
            items.BindCollection(new[] { new { Label = "x" }, new { Label = "y" } });
            Assert.Equal(new[] { "x", "y" }, items.Select(i => i.Label));

            ICollection<Point> points = new List<Point>();
            // Value-type elements are created and filled as well.
            points.BindCollection(new[] { new { X = 1, Y = 2 } });
            Assert.Equal(2, points.Single().Y);

            var list = new List<Item>();
            list.Bind(new[] { new Item { Count = 3 } });
            Assert.Equal(3, list.Single().Count);
        }

        [Fact]
        public void CustomPropertiesStayWithTheirObject()
        {
            var owner = new object();
            // Custom properties stay attached to one instance: a second lookup on the same owner
            // returns what was set.
            owner.GetCustomProperties().Colour = "red";
            Assert.Equal("red", owner.GetCustomProperties().Colour);
            // The typed overload creates an instance of the requested type for an object that has
            // none yet.
            Assert.Same(new object().GetCustomProperties<Item>().GetType(), typeof(Item));

            var typed = new object();
            typed.GetCustomProperties<Item>().Count = 2;
            Assert.Equal(2, typed.GetCustomProperties<Item>().Count);
            // Once owner holds the untyped properties, asking for them as Item throws
            // InvalidCastException.
            Assert.Throws<InvalidCastException>(() => owner.GetCustomProperties<Item>());
        }
    }

    public class TypeQueryTests
    {
        [Fact]
        public void ConstantsAndCasts()
        {
            // NotConstant is static readonly and excluded; the typed overload yields 42 as int and
            // as long but drops the string.
            Assert.Equal(new object[] { 42, "hi" }, typeof(Constants).GetConstants());
            Assert.Equal(new[] { 42 }, typeof(Constants).GetConstants<int>());
            Assert.Equal(new[] { 42L }, typeof(Constants).GetConstants<long>());
            // Enum members count as constants; the first two DayOfWeek values are 0 and 1.
            Assert.Equal(new[] { 0, 1 }, typeof(DayOfWeek).GetConstants<DayOfWeek>().Take(2).Select(d => (int)d));

            // Explicit conversions count: numeric narrowing, nullable to a smaller integer,
            // downcast from object, and interface to an unsealed class; int to DateTime and string
            // to an unrelated class do not.
            Assert.True(typeof(double).IsCastableTo(typeof(int)));
            Assert.True(typeof(int?).IsCastableTo(typeof(byte)));
            Assert.True(typeof(object).IsCastableTo(typeof(string)));
            Assert.True(typeof(IShape).IsCastableTo(typeof(Item)));
            Assert.False(typeof(int).IsCastableTo(typeof(DateTime)));
            Assert.False(typeof(string).IsCastableTo(typeof(Item)));

            // Only widening counts here: int to long and a class to its interface, not long to
            // int.
            Assert.True(typeof(int).IsImplicitlyCastableTo(typeof(long)));
            Assert.True(typeof(Shape).IsImplicitlyCastableTo(typeof(IShape)));
            Assert.False(typeof(long).IsImplicitlyCastableTo(typeof(int)));
            // A null target type is expected to throw NullReferenceException.
            Assert.Throws<NullReferenceException>(() => typeof(int).IsCastableTo(null));
        }

        [Fact]
        public void LayoutQueries()
        {
            // Blittable types share one layout in managed and unmanaged memory: primitives,
            // structs of them and arrays of those, but not a struct with a string field or string
            // itself.
            Assert.True(typeof(int).IsBlittable());
            Assert.True(typeof(Point).IsBlittable());
            Assert.True(typeof(Point[]).IsBlittable());
            Assert.False(typeof(Named).IsBlittable());
            Assert.False(typeof(string).IsBlittable());

            // Arrays of strings and structs holding references cannot be pinned.
            Assert.True(typeof(Point).IsPinnable());
            Assert.True(typeof(int[]).IsPinnable());
            Assert.False(typeof(Named).IsPinnable());
            Assert.False(typeof(string[]).IsPinnable());
        }

        [Fact]
        public void HierarchyAndCollectionQueries()
        {
            // Open generic definitions and plain base classes match, but interfaces such as
            // IEnumerable<> do not.
            Assert.True(typeof(List<int>).IsGenericSubtype(typeof(List<>)));
            Assert.True(typeof(DerivedItem).IsGenericSubtype(typeof(Item)));
            Assert.False(typeof(List<int>).IsGenericSubtype(typeof(IEnumerable<>)));

            Assert.True(typeof(List<int>).IsGenericCollection());
            Assert.False(typeof(int[]).IsGenericSubtype(typeof(List<>)));
            // string enumerates chars yet is not a generic collection; arrays count as
            // collections, HashSet<int> does not.
            Assert.True(typeof(string).IsGenericEnumerable());
            Assert.False(typeof(string).IsGenericCollection());
            Assert.True(typeof(int[]).IsCollection());
            Assert.False(typeof(HashSet<int>).IsCollection());
            Assert.True(typeof(string).IsEnumerable());
            Assert.False(typeof(Item).IsEnumerable());
            Assert.Equal(typeof(char), typeof(string).GetGenericEnumerableType());

            // Properties inherited from base interfaces are included and listed before the
            // interface's own.
            Assert.Equal(new[] { "Width", "Name", "Colour" }, typeof(IColouredShape).GetPublicProperties().Select(p => p.Name));
            Assert.Equal(new[] { "Width", "Name" }, typeof(Shape).GetPublicProperties().Select(p => p.Name));

            // Compiler-generated anonymous types are recognised; an ordinary class is not.
            Assert.True(new { A = 1 }.GetType().IsAnonymous());
            Assert.False(typeof(Item).IsAnonymous());
        }
    }

    public class ProxyTests
    {
        [Fact]
        public void AsForwardsToTheWrappedObject()
        {
            var shape = new Shape { Width = 3 };
            // The generated type forwards calls to the wrapped instance, so setting Name on the
            // proxy changes the original shape.
            IShape proxy = shape.As<IShape>();
            Assert.Equal(9, proxy.Area());
            proxy.Name = "square";
            Assert.Equal("square", shape.Name);
            // A class type argument is rejected; only interfaces can be proxied.
            Assert.Throws<InvalidOperationException>(() => shape.As<Shape>());

            IIndexed indexed = new Indexed().As<IIndexed>();
            // Indexers and generic methods are forwarded too.
            indexed[1] = 5;
            Assert.Equal(5, indexed[1]);
            Assert.Equal("a", indexed.Echo("a"));
            // The generated proxy type is reused for another instance of the same interface and
            // source type.
            Assert.Same(indexed.GetType(), new Indexed().As<IIndexed>().GetType());
        }

        [Fact]
        public void AsValueTypeCopiesIntoAValueProxy()
        {
            var shape = new Shape { Width = 3, Name = "square" };
            // Property values are copied into a generated struct, so later writes to the copy
            // leave the source untouched.
            IShape copy = shape.AsValueType<IShape>();
            Assert.True(copy.GetType().IsValueType);
            Assert.Equal("square", copy.Name);
            copy.Width = 4;
            Assert.Equal(3, shape.Width);
            // The hash is the sum of the property values' hashes: Width 4 plus the hash of Name.
            Assert.Equal(4.GetHashCode() + "square".GetHashCode(), copy.GetHashCode());
            // Methods are not carried over; calling one throws NotImplementedException.
            Assert.Throws<NotImplementedException>(() => copy.Area());

            var rich = new RichShape { Width = 2, Inner = new Shape(), Day = DayOfWeek.Friday, Corner = new Point { X = 1 } };
            IRich richCopy = rich.AsValueType<IRich>();
            Assert.Equal(DayOfWeek.Friday, richCopy.Day);
            // Width, Inner, Day and Corner each add their hash, summed unchecked; Name is null and
            // WriteOnly has no getter, and neither appears in the expected sum.
            Assert.Equal(unchecked(2 + rich.Inner.GetHashCode() + DayOfWeek.Friday.GetHashCode() + rich.Corner.GetHashCode()), richCopy.GetHashCode());
            Assert.Throws<NotImplementedException>(() => richCopy.Area());
            Assert.Throws<NotImplementedException>(() => richCopy.Echo(1));

            // A null source throws ArgumentNullException; a source not implementing the interface,
            // or a class type argument, throws InvalidOperationException.
            Assert.Throws<ArgumentNullException>(() => ((object)null).AsValueType<IShape>());
            Assert.Throws<InvalidOperationException>(() => new Item().AsValueType<IShape>());
            Assert.Throws<InvalidOperationException>(() => shape.AsValueType<Shape>());
        }
    }
}
