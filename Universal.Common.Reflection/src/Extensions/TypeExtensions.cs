using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

using Microsoft.CSharp.RuntimeBinder;

using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace Universal.Common.Reflection.Extensions
{
    /// <summary>
    /// Contains extension methods for the <see cref="Type"/> type.
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>
        /// Gets all constant <see cref="object"/>s of the specified <see cref="Type"/>, including enum entries.
        /// </summary>
        /// <param name="Type">The <see cref="Type"/> to retrieve the constants of.</param>
        /// <param name="bindingFlags">A bitmask comprised of one or more <see cref="BindingFlags"/> that specify how
        /// the search is conducted.</param>
        /// <returns>A <see cref="List{Object}"/> of the constant values of the specified <see cref="Type"/>.</returns>
        public static List<object> GetConstants(this Type Type, BindingFlags bindingFlags = BindingFlags.Public |
            BindingFlags.Static | BindingFlags.FlattenHierarchy)
        {
            return GetConstants<object>(Type, bindingFlags);
        }

        /// <summary>
        /// Gets all constant <see cref="object"/>s of the specified <see cref="Type"/>, including enum entries.
        /// </summary>
        /// <typeparam name="T">The <see cref="Type"/> to make the resulting <see cref="List{T}"/>.</typeparam>
        /// <param name="Type">The <see cref="Type"/> to retrieve the constants of.</param>
        /// <param name="bindingFlags">A bitmask comprised of one or more <see cref="BindingFlags"/> that specify how
        /// the search is conducted.</param>
        /// <returns>A <see cref="List{T}"/> of the constant values of the specified <see cref="Type"/>.</returns>
        public static List<T> GetConstants<T>(this Type Type, BindingFlags bindingFlags = BindingFlags.Public |
            BindingFlags.Static | BindingFlags.FlattenHierarchy)
        {
            // A const field is literal and not init-only, so static readonly fields are excluded.
            // Only fields whose type converts implicitly to T are kept, and each value is
            // converted to T by the runtime binder, so an int constant gives a long for T long.
            return Type.GetFields(bindingFlags).Where(x => x.IsLiteral && !x.IsInitOnly && x.FieldType.IsImplicitlyCastableTo(typeof(T))).Select(x => (T)(dynamic)x.GetRawConstantValue()).ToList();
        }

        /// <summary>
        /// Gets the <see cref="Type"/> of the generic <see cref="IEnumerable{T}"/> interface implemented by the
        /// <see cref="Type"/> this method is invoked on, or <see langword="null"/> if the this <see cref="Type"/> does
        /// not implement the generic <see cref="IEnumerable{T}"/> interface, or if the <see cref="Type"/> this method
        /// is invoked on <em>is</em> an <see cref="IEnumerable{T}"/>.
        /// </summary>
        /// <param name="Type">The <see cref="Type"/> to check for the generic <see cref="IEnumerable{T}"/> interface on.</param>
        /// <returns>The <see cref="Type"/> of the generic <see cref="IEnumerable{T}"/> interface implemented by the
        /// <see cref="Type"/> this method was invoked on, or <see langword="null"/> if it does not.</returns>
        public static Type GetGenericEnumerableType(this Type Type)
        {
            // When several IEnumerable<T> are implemented, the first one reported by GetInterfaces
            // wins, and that order is not fixed. A type that is itself IEnumerable<T> does not
            // list itself among its interfaces, so it yields null.
            var enumerableTypes = Type.GetInterfaces().Where(x => x.IsGenericType && x.GetGenericTypeDefinition().Equals(typeof(IEnumerable<>)));
            return enumerableTypes.Any() ? enumerableTypes.First().GetGenericArguments()[0] : null;
        }

        /// <summary>
        /// Returns all public <see cref="PropertyInfo"/> items, including those inherited from implemented interfaces.
        /// </summary>
        public static PropertyInfo[] GetPublicProperties(this Type type)
        {
            // GetProperties on an interface does not return members of its base interfaces even
            // with FlattenHierarchy, so those are walked by hand here.
            if (type.IsInterface)
            {
                var propertyInfos = new List<PropertyInfo>();

                // The considered list keeps an interface reachable by more than one path from
                // being queued twice, and so from being added twice.
                var considered = new List<Type>();
                var queue = new Queue<Type>();
                considered.Add(type);
                queue.Enqueue(type);
                while (queue.Count > 0)
                {
                    var subType = queue.Dequeue();
                    foreach (var subInterface in subType.GetInterfaces())
                    {
                        if (considered.Contains(subInterface)) continue;

                        considered.Add(subInterface);
                        queue.Enqueue(subInterface);
                    }

                    var subTypeProperties = subType.GetProperties(BindingFlags.FlattenHierarchy |
                                                                  BindingFlags.Public |
                                                                  BindingFlags.Instance).Where(x => !propertyInfos.Contains(x));

                    // Each batch is inserted at the front, so properties of interfaces found later
                    // come before those found earlier.
                    propertyInfos.InsertRange(0, subTypeProperties);
                }

                return propertyInfos.ToArray();
            }
            return type.GetProperties(BindingFlags.FlattenHierarchy |
                BindingFlags.Public |
                BindingFlags.Instance);
        }

        /// <summary>
        /// Checks if the specified <see cref="Type"/> represents an anonymous classs or not.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> to check if is an anonymous classs.</param>
        /// <returns>A <see cref="bool"/> value determining whether or not the specified <see cref="Type"/> is an
        /// anonymous class.</returns>
        public static bool IsAnonymous(this Type type)
        {
            bool HasCompilerGenerated = type.GetCustomAttributes(typeof(CompilerGeneratedAttribute), false).Count() > 0;
            // Both the compiler-generated attribute and the name fragment are required; either one
            // alone also matches other compiler-generated or ordinary types.
            bool HasAnonymousType = type.FullName.Contains("AnonymousType");
            return HasAnonymousType && HasCompilerGenerated;
        }

        /// <summary>
        /// This set is also a cache, since IsBlittable adds qualifying structs to it. It is locked
        /// for each use, so concurrent calls can share it.
        /// </summary>
        private static HashSet<Type> BlittableTypes = new HashSet<Type>
    {
        typeof(byte),
        typeof(sbyte),
        typeof(short),
        typeof(ushort),
        typeof(int),
        typeof(uint),
        typeof(long),
        typeof(ulong),
        typeof(IntPtr),
        typeof(UIntPtr),
        typeof(float),
        typeof(double),
    };

        /// <summary>
        /// Determines whether the specified <see cref="Type"/> is blittable.
        /// </summary>
        /// <param name="Type">The <see cref="Type"/> to check for.</param>
        /// <returns>A <see cref="bool"/> value representing whether the specified <see cref="Type"/> is blittable
        /// or not.</returns>
        public static bool IsBlittable(this Type Type)
        {
            // An array counts only when its element type is already in the set; a struct element
            // that has not yet been cached is rejected.
            if (Type.IsArray)
                lock (BlittableTypes) return BlittableTypes.Contains(Type.GetElementType());

            lock (BlittableTypes)
                if (BlittableTypes.Contains(Type))
                    return true;

            // A struct qualifies when its layout is not Auto and every instance field, private
            // ones included, is a non-array blittable type. A struct with no StructLayout
            // attribute gives null, which also passes the Auto check.
            if (Type.IsValueType && (Type.GetCustomAttribute<StructLayoutAttribute>()?.Value != LayoutKind.Auto) && Type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).All(x => !x.FieldType.IsArray && x.FieldType.IsBlittable()))
            {
                lock (BlittableTypes) BlittableTypes.Add(Type);
                return true;
            }

            return false;
        }

        private static readonly ConcurrentDictionary<KeyValuePair<Type, Type>, bool> CastCache = new ConcurrentDictionary<KeyValuePair<Type, Type>, bool>();

        /// <summary>
        /// Determines if an object of the specified <see cref="Type"/> can be cast to another specfied
        /// <see cref="Type"/> using casting operators; obviating the need for reflection
        /// casting with <see cref="Convert.ChangeType(object, Type)"/>.
        /// </summary>
        /// <param name="from">The type to convert from.</param>
        /// <param name="to">The type to convert to.</param>
        /// <returns>A <see cref="bool"/> indicating whether or not an object of the specified type can be cast to the
        /// other specified type.</returns>
        public static bool IsCastableTo(this Type from, Type to)
        {
            if (from == null)
                throw new NullReferenceException();

            if (to == null)
                throw new NullReferenceException();

            // This is the fast path. Note that it tests from.IsAssignableFrom(to), which is the
            // reverse of the direction used in IsImplicitlyCastableTo.
            if (from.IsAssignableFrom(to) || from.IsImplicitlyCastableTo(to))
                return true;

            var castCacheKey = new KeyValuePair<Type, Type>(from, to);
            if (CastCache.TryGetValue(castCacheKey, out var isCastable))
                return isCastable;

            var typeUnderlyingFrom = Nullable.GetUnderlyingType(from);
            var typeUnderlyingTo = Nullable.GetUnderlyingType(to);

            // Nullable wrappers are stripped and the check is retried on the underlying types;
            // int? to long becomes int to long. That result is cached under the unwrapped pair
            // only.
            if (typeUnderlyingFrom != null || typeUnderlyingTo != null)
                return (typeUnderlyingFrom ?? from).IsCastableTo(typeUnderlyingTo ?? to);

            if (!from.IsValueType)
                //Since at least one of these types isn't a value type, we can explicitly check if
                // the cast is valid or not without any exceptions having to be thrown.
                isCastable = from.IsNonValueTypeExplicitlyCastableTo(to);
            else
            {
                try
                {
                    //We can't explicitly check if the two types are castable if both types are
                    // value types, due to variations in how numeric values are cast to each other
                    // in different context-cases. As such, we will dynamically invoke the expression.

                    Expression<Action> attemptExplicitCastMethod = () => AttemptExplicitCast<object, object>();
                    // The generic definition is taken from the expression tree and closed over
                    // (from, to), so the binder sees the real static types. It returns only when
                    // the explicit cast binds.
                    var attemptExplicitCastGenericMethod = (attemptExplicitCastMethod.Body as MethodCallExpression).Method.GetGenericMethodDefinition().MakeGenericMethod(from, to);
                    attemptExplicitCastGenericMethod.Invoke(null, new object[0]);
                    isCastable = true;
                }
                catch
                {
                    isCastable = false;
                    //Our attempt to cast from one type to the other failed, meaning
                    // the cast wasn't valid because the casting operators don't
                    // specify casting from one type to the other.
                }
            }

            // The cache is shared between threads. The result is computed again on every miss.
            CastCache[castCacheKey] = isCastable;
            return isCastable;
        }

        // This method is here merely as a delegate to invoke explicitly casting one object to an object of another type.
        private static void AttemptExplicitCast<TFrom, TTo>()
        {
            // The dynamic binder throws when no explicit conversion exists. The call is made with
            // the default value of TFrom.
            var castAttempt = CallSite<Func<CallSite, TFrom, TTo>>.Create(Binder.Convert(CSharpBinderFlags.ConvertExplicit, typeof(TTo), MethodInfo.GetCurrentMethod().DeclaringType));

            castAttempt.Target(castAttempt, default);
        }

        // This method is here merely as a delegate to invoke casting an object to an object of another type, but
        // attempting to cast an object of the derived type implicitly.
        private static bool AttemptImplicitCast<TFrom, TTo>()
        {
            // Calling Add on a List<TTo> with a TFrom argument forces the runtime binder to apply
            // C#'s implicit conversion rules from TFrom to TTo.
            var dummyList = new List<TTo>(1);

            // UseCompileTimeType binds the argument as TFrom rather than by its runtime value,
            // which may be null. Without it the conversion check would depend on the value passed.
            var implicitCastAttempt = CallSite<Action<CallSite, object, TFrom>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, "Add", null, MethodInfo.GetCurrentMethod().DeclaringType, new[] {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
            }));

            try
            {
                // This should throw if the cast went invalid, implicitly.
                implicitCastAttempt.Target(implicitCastAttempt, dummyList, default);
            }
            catch
            {
                return false;
            }

            return true;
        }

        private static bool IsNonValueTypeExplicitlyCastableTo(this Type from, Type to)
        {
            // && binds tighter than ||, so this holds if either side is an interface and the other
            // side is not sealed.
            if (to.IsInterface && !from.IsSealed || from.IsInterface && !to.IsSealed)
                //We can avoid reflection entirely if one of the types is an interface, as
                // we can explicitly cast any type to an interface, provided that the derived
                // type originates from a type that isn't sealed.
                return true;

            var arrayWithNonValueElementType = from.IsArray && !from.GetElementType().IsValueType ? from :
                to.IsArray && !to.GetElementType().IsValueType ? to : null;

            if (arrayWithNonValueElementType != null)
            {
                //We can avoid some more reflection if one of the types is an array with an element
                // type that is not a value type. These types can be explicitly cast to other types,
                // as long as the target type is an interface and the array type implements it.

                var genericInterfaceType = from.IsInterface && from.IsGenericType ? from :
                                           to.IsInterface && to.IsGenericType ? to :
                                           null;

                if (genericInterfaceType != null)
                    return arrayWithNonValueElementType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterfaceType.GetGenericTypeDefinition() && i.GetGenericArguments().Zip(genericInterfaceType.GetGenericArguments(), (ia, ta) => ta.IsAssignableFrom(ia) || ia.IsAssignableFrom(ta)).All(b => b));
            }

            // The conversion operators of both types are searched. An operator matches when it
            // accepts from and returns something castable to to, or when it accepts a subtype of
            // from and returns to exactly.
            var castOperators = from.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Concat(to.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
                .Where(m => (m.Name == "op_Explicit" || m.Name == "op_Implicit") && m.Attributes.HasFlag(MethodAttributes.SpecialName) && m.GetParameters().Length == 1 &&
                           (m.GetParameters().First().ParameterType.IsAssignableFrom(from) &&
                            m.ReturnType.IsCastableTo(to) ||
                            from.IsAssignableFrom(m.GetParameters().First().ParameterType) &&
                            m.ReturnType == to));

            // For primitive targets an operator whose result is further castable is enough; for
            // any other target the operator must return to exactly.
            if (to.IsPrimitive && typeof(IConvertible).IsAssignableFrom(to))
            {
                // We can cast a primitive type if the cast operator is explicit OR implicit.
                return castOperators.Any(m => m.ReturnType.IsCastableTo(to));
            }
            else
            {
                // We can cast a non-primitive type if the cast operator is explicit.
                return castOperators.Any(m => m.ReturnType == to);
            }
        }

        private static readonly ConcurrentDictionary<KeyValuePair<Type, Type>, bool> ImplicitCastCache = new ConcurrentDictionary<KeyValuePair<Type, Type>, bool>();

        /// <summary>
        /// Determines if an object of the specified <see cref="Type"/> can be implicitly cast to another specfied
        /// <see cref="Type"/> using casting operators; obviating the need for reflection
        /// casting with <see cref="Convert.ChangeType(object, Type)"/>.
        /// </summary>
        /// <param name="from">The type to convert from.</param>
        /// <param name="to">The type to convert to.</param>
        /// <returns>A <see cref="bool"/> indicating whether or not an object of the specified type can be implicitly
        /// cast to the other specified type.</returns>
        public static bool IsImplicitlyCastableTo(this Type from, Type to)
        {
            if (from == null)
                throw new NullReferenceException();

            if (to == null)
                throw new NullReferenceException();

            // Reference, boxing and variance compatibility is answered by reflection without going
            // through the binder.
            if (to.IsAssignableFrom(from))
                return true;

            var castCacheKey = new KeyValuePair<Type, Type>(from, to);
            if (ImplicitCastCache.TryGetValue(castCacheKey, out var isCastable))
                return isCastable;

            try
            {
                // Closing the generic method over (from, to) goes through reflection because the
                // types are known only at run time. The Invoke call wraps any binder failure in a
                // TargetInvocationException, which the catch block handles.
                Expression<Func<bool>> attemptImplicitCastMethod = () => AttemptImplicitCast<object, object>();
                var attemptImplicitCastGenericMethod = (attemptImplicitCastMethod.Body as MethodCallExpression).Method.GetGenericMethodDefinition().MakeGenericMethod(from, to);
                isCastable = (bool) attemptImplicitCastGenericMethod.Invoke(null, new object[0]);
            }
            catch
            {
                isCastable = false;
                //Our attempt to cast from one type to the other failed, meaning
                // the cast wasn't valid because the casting operators don't
                // specify casting from one type to the other.
            }

            ImplicitCastCache[castCacheKey] = isCastable;
            return isCastable;
        }

        private static ConcurrentDictionary<Type, bool> PinnabilityCache = new ConcurrentDictionary<Type, bool>();

        /// <summary>
        /// Determines whether the specified <see cref="Type"/> is pinnable or not. If this returns <see langword="true"/>,
        /// an instance of the speciffied type is pinnable to memory; meaning its data will persist between calls to
        /// <see cref="GC.Collect()"/>.
        /// </summary>
        /// <param name="Type">The <see cref="Type"/> to check for pinnability.</param>
        /// <returns>A <see cref="bool"/> value representing whether the specified <see cref="Type"/> can be pinned
        /// to memory or not.</returns>
        public static bool IsPinnable(this Type Type)
        {
            // Both outcomes are cached per type, so the probe allocation below happens once per
            // type, or once per thread that misses it at the same time.
            if (PinnabilityCache.ContainsKey(Type))
                return PinnabilityCache[Type];

            // An array is pinnable only when its elements are value types that are themselves
            // pinnable. Array results are not cached.
            if (Type.IsArray)
                return Type.GetElementType().IsValueType && Type.GetElementType().IsPinnable();

            try
            {
                // An uninitialized instance is allocated without running a constructor and pinned
                // once as a probe. Alloc throws for objects that contain references or are not
                // blittable, and that case yields false. Abstract types and types that cannot be
                // instantiated also throw and are recorded as false.
                var handle = GCHandle.Alloc(FormatterServices.GetUninitializedObject(Type), GCHandleType.Pinned);
                handle.Free();
                PinnabilityCache[Type] = true;
                return true;
            }
            catch
            {
                PinnabilityCache[Type] = false;
                return false;
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="Type"/> is a generic subtype or has an inheritance hierarchy
        /// of another specified generic type.
        /// </summary>
        /// <param name="Type">The current type.</param>
        /// <param name="genericType">The type to check if the current Type is related to by generic type parameters.</param>
        /// <returns>A <see cref="bool"/> determining whether or not the current <see cref="Type"/> is a generic subtype
        /// or has an inheritance hierarchy of the specified generic type.</returns>
        public static bool IsGenericSubtype(this Type Type, Type genericType)
        {
            // Only the base-class chain is walked, never interfaces, and the walk stops before
            // object. A genericType that is an interface definition therefore never matches.
            while (Type != null && Type != typeof(object))
            {
                // Comparing against the open definition lets List<int> match typeof(List<>). A
                // closed genericType matches only non-generic types equal to it.
                var subType = Type.IsGenericType ? Type.GetGenericTypeDefinition() : Type;
                if (genericType == subType)
                {
                    return true;
                }
                Type = Type.BaseType;
            }

            return false;
        }

        /// <summary>
        /// Determines whether the specified <see cref="Type"/>
        /// implements or extends the generic <see cref="ICollection{T}"/> interface.
        /// </summary>
        /// <param name="Type">The <see cref="Type"/> to check.</param>
        /// <returns>A <see cref="bool"/> representing whether the specified <see cref="Type"/>
        /// implements or extends the 
        /// generic <see cref="ICollection{T}"/> interface.</returns>
        public static bool IsGenericCollection(this Type Type)
        {
            return Type.GetInterfaces().Where(x => x.IsGenericType && x.GetGenericTypeDefinition().Equals(typeof(ICollection<>))).Any();
        }

        /// <summary>
        /// Determines whether the specified <see cref="Type"/>
        /// implements or extends the generic <see cref="IEnumerable{T}"/> interface.
        /// </summary>
        /// <param name="Type">The <see cref="Type"/> to check.</param>
        /// <returns>A <see cref="bool"/> representing whether the specified <see cref="Type"/>
        /// implements or extends the 
        /// generic <see cref="IEnumerable{T}"/> interface.</returns>
        public static bool IsGenericEnumerable(this Type Type)
        {
            return Type.GetInterfaces().Where(x => x.IsGenericType && x.GetGenericTypeDefinition().Equals(typeof(IEnumerable<>))).Any();
        }

        /// <summary>
        /// Determines whether the specified <see cref="Type"/>
        /// implements or extends the non-generic <see cref="ICollection"/> interface.
        /// </summary>
        /// <param name="Type">The <see cref="Type"/> to check.</param>
        /// <returns>A <see cref="bool"/> representing whether the specified <see cref="Type"/>
        /// implements or extends the 
        /// non-generic <see cref="ICollection"/> interface.</returns>
        public static bool IsCollection(this Type Type)
        {
            // The lookup is by simple name and is case-sensitive, so any interface named
            // ICollection in any namespace also matches, including the generic ICollection<T>.
            return Type.GetInterface(nameof(ICollection)) != null;
        }

        /// <summary>
        /// Determines whether the specified <see cref="Type"/>
        /// implements or extends the non-generic <see cref="IEnumerable"/> interface.
        /// </summary>
        /// <param name="Type">The <see cref="Type"/> to check.</param>
        /// <returns>A <see cref="bool"/> representing whether the specified <see cref="Type"/>
        /// implements or extends the 
        /// non-generic <see cref="IEnumerable"/> interface.</returns>
        public static bool IsEnumerable(this Type Type)
        {
            return Type.GetInterface(nameof(IEnumerable)) != null;
        }
    }
}
