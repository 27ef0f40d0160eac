using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace Universal.Common.Reflection.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Entries are weakly keyed, so an object's custom properties are dropped once that object
        /// is collected; this table never keeps the owner alive.
        /// </summary>
        public static readonly ConditionalWeakTable<object, object> CustomPropertyTable = new ConditionalWeakTable<object, object>();

        /// <summary>
        /// Binds the calling Object with the Object given with the identical members of the Instance given
        /// </summary>
        /// <param name="tObject">The Calling Object, which get's changed</param>
        /// <param name="object">The Other Object, from which the identical members get's it values</param>
       
        public static void Bind(this object tObject, object @object)
        {
            // When the target is a generic collection and the source is enumerable, the whole
            // target is refilled item by item and no member-by-member copy happens.
            if (TypeExtensions.IsGenericCollection(tObject.GetType()) && TypeExtensions.IsEnumerable(@object.GetType()))
            {
                BindCollection(tObject, (IEnumerable)@object);
                return;
            }

            FieldInfo[] baseFields = tObject.GetType().GetFields();
            FieldInfo[] sourceFields = @object.GetType().GetFields();

            // Only settable, non-indexed properties of the target are written; every public
            // property of the source may be read.
            PropertyInfo[] baseProperties = tObject.GetType().GetProperties().Where(x => x.SetMethod != null && !x.GetIndexParameters().Any()).ToArray();
            PropertyInfo[] sourceProperties = @object.GetType().GetProperties();

            foreach (FieldInfo baseField in baseFields)
            {
                // Match on name and an implicitly castable type; a field on the source wins over a
                // property with the same name.
                var fieldCheck = sourceFields.Where(sourceField => sourceField.Name == baseField.Name && sourceField.FieldType.IsImplicitlyCastableTo(baseField.FieldType));
                var propertyCheck = sourceProperties.Where(sourceProperty => sourceProperty.Name == baseField.Name && sourceProperty.PropertyType.IsImplicitlyCastableTo(baseField.FieldType));

                if (fieldCheck.Any())
                {
                    baseField.SetValue(tObject, fieldCheck.First().GetValue(@object));
                }
                else if (propertyCheck.Any())
                {
                    baseField.SetValue(tObject, propertyCheck.First().GetValue(@object));
                }else
                {
                    // With no direct match, the source member is read by name through the C#
                    // runtime binder, so dynamic objects such as ExpandoObject can supply the
                    // value too.
                    bool success = false;

                    //Bind Member of Object
                    try
                    {
                        var memberSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, baseField.Name, @object.GetType(), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
                        var Member = memberSite.Target.Invoke(memberSite, @object);
                        // A null member leaves success false, so the field falls through to the
                        // collection or nested-object steps below.
                        if (Member != null && Member.GetType().IsCastableTo(baseField.FieldType))
                        {
                            if (Member.GetType().IsImplicitlyCastableTo(baseField.FieldType))
                            {
                                baseField.SetValue(tObject, Member);
                            }
                            else
                            {
                                // Values that are castable but not implicitly castable are
                                // converted with Convert.ChangeType, which throws for types that
                                // do not implement IConvertible.
                                baseField.SetValue(tObject, Convert.ChangeType(Member, baseField.FieldType));
                            }
                            success = true;
                        }
                    }
                    catch (RuntimeBinderException) { }

                    if (!success)
                    {
                        //Bind Collection
                        if (baseField.FieldType.IsGenericCollection())
                        {
                            fieldCheck = sourceFields.Where(x => x.Name == baseField.Name && x.FieldType.IsEnumerable());
                            propertyCheck = sourceProperties.Where(x => x.Name == baseField.Name && x.PropertyType.IsEnumerable());

                            if (fieldCheck.Any())
                            {
                                // The existing collection in the target field is cleared and
                                // refilled in place; a null field is first given a new one.
                                ObjectExtensions.BindMember(tObject, baseField, fieldCheck.First().GetValue(@object));
                            }
                            else if (propertyCheck.Any()) {

                                ObjectExtensions.BindMember(tObject, baseField, propertyCheck.First().GetValue(@object));
                            }
                        }
                        else if (!(baseField.FieldType.IsPrimitive) && !(baseField.FieldType.Equals(typeof(string))))
                        {
                            //Bind Object
                            fieldCheck = sourceFields.Where(x => x.Name == baseField.Name);
                            propertyCheck = sourceProperties.Where(x => x.Name == baseField.Name);

                            if (fieldCheck.Any())
                            {
                                ObjectExtensions.BindMember(tObject, baseField, fieldCheck.First().GetValue(@object));
                            }
                            else if (propertyCheck.Any()) {

                                ObjectExtensions.BindMember(tObject, baseField, propertyCheck.First().GetValue(@object));
                            }
                        }
                    }
                }
            }

            foreach (PropertyInfo baseProperty in baseProperties)
            {
                // For properties the order is reversed: a source property wins over a source field
                // of the same name.
                var propertyCheck = sourceProperties.Where(sourceProperty => baseProperty.Name == sourceProperty.Name && sourceProperty.PropertyType.IsImplicitlyCastableTo(baseProperty.PropertyType) && baseProperty.GetIndexParameters().Count() == 0);
                var fieldCheck = sourceFields.Where(sourceField => baseProperty.Name == sourceField.Name && sourceField.FieldType.IsImplicitlyCastableTo(baseProperty.PropertyType));

                if (propertyCheck.Any())
                {
                    baseProperty.SetValue(tObject, propertyCheck.First().GetValue(@object));
                }
                else if (fieldCheck.Any())
                {
                    baseProperty.SetValue(tObject, fieldCheck.First().GetValue(@object));
                }
                else
                {
                    bool success = false;
                    //Bind member of Object
                    try
                    {
                        var memberSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, baseProperty.Name, @object.GetType(), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
                        var Member = memberSite.Target.Invoke(memberSite, @object);
                        if (Member != null && Member.GetType().IsCastableTo(baseProperty.PropertyType))
                        {
                            if (Member.GetType().IsImplicitlyCastableTo(baseProperty.PropertyType))
                            {
                                baseProperty.SetValue(tObject, Member);
                            }
                            else
                            {
                                baseProperty.SetValue(tObject, Convert.ChangeType(Member, baseProperty.PropertyType));
                            }
                            success = true;
                        }
                    }
                    catch (RuntimeBinderException) { }

                    if (!success)
                    {
                        //Bind Collection
                        if (baseProperty.PropertyType.IsGenericCollection())
                        {
                            propertyCheck = sourceProperties.Where(x => x.Name == baseProperty.Name && x.PropertyType.IsEnumerable());
                            fieldCheck = sourceFields.Where(x => x.Name == baseProperty.Name && x.FieldType.IsEnumerable());

                            if (propertyCheck.Any())
                            {
                                ObjectExtensions.BindMember(tObject, baseProperty, propertyCheck.First().GetValue(@object));
                            }
                            else if (fieldCheck.Any()) {

                                ObjectExtensions.BindMember(tObject, baseProperty, fieldCheck.First().GetValue(@object));
                            }
                        }//Bind Object
                        else if (!(baseProperty.PropertyType.IsPrimitive) && !(baseProperty.PropertyType.Equals(typeof(string))))
                        {
                            propertyCheck = sourceProperties.Where(x => x.Name == baseProperty.Name);
                            fieldCheck = sourceFields.Where(x => x.Name == baseProperty.Name);

                            if (propertyCheck.Any())
                            {
                                ObjectExtensions.BindMember(tObject, baseProperty, propertyCheck.First().GetValue(@object));
                            }
                            else if (fieldCheck.Any()) {

                                ObjectExtensions.BindMember(tObject, baseProperty, fieldCheck.First().GetValue(@object));
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Binds a nested object or collection member of the target from the source's value. A null
        /// value leaves the member as it is; a null member is first given a new instance of its
        /// type. The member is stored again afterwards, so a struct keeps what was bound into it.
        /// </summary>
        private static void BindMember(object tObject, MemberInfo member, object value)
        {
            if (value == null)
                return;

            FieldInfo field = member as FieldInfo;
            PropertyInfo property = member as PropertyInfo;
            Type memberType = field != null ? field.FieldType : property.PropertyType;
            object memberValue = (field != null ? field.GetValue(tObject) : property.GetValue(tObject)) ?? Activator.CreateInstance(memberType);

            if (memberType.IsGenericCollection())
                ObjectExtensions.BindCollection(memberValue, (IEnumerable)value);
            else
                ObjectExtensions.Bind(memberValue, value);

            if (field != null)
                field.SetValue(tObject, memberValue);
            else
                property.SetValue(tObject, memberValue);
        }

        /// <summary>
        /// ICollection is dynamic so Clear and Add are found by reflection on the runtime type;
        /// items are new instances of the element type, each bound from one source item, except
        /// that values such as strings and numbers are converted to the element type.
        /// </summary>
        public static void BindCollection(dynamic ICollection, System.Collections.IEnumerable other)
        {
            // The target is emptied first, so an empty source leaves an empty collection.
            ICollection.GetType().GetMethod("Clear").Invoke(ICollection, null);

            foreach (var other_Item in other)
            {
                Type elementType = TypeExtensions.GetGenericEnumerableType(ICollection.GetType());
                object newObject = ObjectExtensions.NewItem(elementType, other_Item);

                ICollection.GetType().GetMethod("Add").Invoke(ICollection, new object[]
                                                                       {
                                                                           newObject
                                                                       });
            }
        }

        /// <summary>
        /// Typed overload with the same rule: clear, then add one freshly created T per source
        /// item, bound from that item.
        /// </summary>
        public static void BindCollection<T>(this ICollection<T> ICollection, System.Collections.IEnumerable other)
        {
            ICollection.Clear();

            foreach (var other_Item in other)
            {
                ICollection.Add((T)NewItem(typeof(T), other_Item));
            }
        }

        /// <summary>
        /// One collection item made from one source item: a convertible value, such as a string or
        /// a number, is converted to the element type; anything else is a new instance bound from
        /// the source item. The item stays boxed while Bind changes it, so a struct keeps the
        /// bound values.
        /// </summary>
        private static object NewItem(Type elementType, object other_Item)
        {
            if (typeof(IConvertible).IsAssignableFrom(elementType))
            {
                return Convert.ChangeType(other_Item, elementType);
            }

            // The element type needs a public parameterless constructor, or Activator throws.
            object newObject = Activator.CreateInstance(elementType);
            ObjectExtensions.Bind(newObject, other_Item);
            return newObject;
        }

        /// <summary>
        /// Binds the calling Object with the Object given with the identical members of the Instance given
        /// </summary>
        /// <param name="object">The Calling Object, which get's changed</param>
        /// <param name="other">The Other Object, from which the identical members get's it values</param>
        
        public static void BindFrom(this object @object, object other)
        {
            Extensions.ObjectExtensions.Bind(@object, other);
        }

        /// <summary>
        /// Binds the calling object to the target, with the identical members of the Instance given
        /// </summary>
        /// <param name="object">The Object, from which the identical members get's it values</param>
        /// <param name="target">The Target Object, which get's changed</param>
        
        public static void BindTo(this object @object, object target)
        {
            // Same as Bind with the arguments swapped: the argument receives values from the
            // calling object.
            Extensions.ObjectExtensions.Bind(target, @object);
        }

        /// <summary>
        /// Returns the same ExpandoObject for the same instance on every call, created on the first
        /// request.
        /// </summary>
        public static dynamic GetCustomProperties(this object @object)
        {
            object value;

            if (CustomPropertyTable.TryGetValue(@object, out value))
                return value;

            value = new ExpandoObject();
            // If another thread has added the key since TryGetValue, its value is returned
            // instead; the table itself is safe to share between threads.
            if (!CustomPropertyTable.TryAdd(@object, value))
                CustomPropertyTable.TryGetValue(@object, out value);
            return value;
        }

        public static T GetCustomProperties<T>(this object @object) where T : class
        {
            object value;

            // If a value of another type was stored first, for example an ExpandoObject from the
            // non-generic overload, this cast throws InvalidCastException.
            if (CustomPropertyTable.TryGetValue(@object, out value))
                return (T)value;

            value = Activator.CreateInstance<T>();
            if (!CustomPropertyTable.TryAdd(@object, value))
                CustomPropertyTable.TryGetValue(@object, out value);
            return (T)value;
        }
    }
}
