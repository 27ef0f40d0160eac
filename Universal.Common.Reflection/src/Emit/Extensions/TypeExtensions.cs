/*
 * Builds, at run time, a struct type that implements a given interface, and caches one such type
 * per interface. Properties get backing fields and working accessors, while events and other
 * methods get bodies that throw NotImplementedException. A constructor that takes an interface
 * instance copies each readable property into the struct, and a GetHashCode override sums the hash
 * codes of the fields. Property accessors are recorded in a shared list so that the final method
 * pass skips them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Universal.Common.Reflection.Extensions;

namespace Universal.Common.Reflection.Emit.Extensions
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Creates a value type that implements the given interface, with its properties backed by fields.
        /// </summary>
        public static Type CreateProxyValueType(this Type interfaceType)
        {
            // Any class, struct or other non-interface type is rejected before anything is built
            // or cached.
            if (!interfaceType.IsInterface)
            {
                throw new ArgumentException("Provided argument must be an interface type.");
            }

            // Each interface is built only once; later calls return the cached type. Concurrent
            // first calls for the same interface can both build, and the first type stored wins.
            if (mInterfaceTypeProxyValueTypeMap.ContainsKey(interfaceType))
            {
                return mInterfaceTypeProxyValueTypeMap[interfaceType];
            }

            // Each newly built proxy gets its own run-only dynamic assembly, which reuses the
            // executing assembly's name and is never saved.
            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
            AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule("DynamicModule");
            // A sealed, sequential-layout type deriving from ValueType is a struct, and it takes
            // the interface's full name.
            TypeBuilder typeBuilder = moduleBuilder.DefineType(interfaceType.FullName, TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed | TypeAttributes.Serializable, typeof(ValueType));
            typeBuilder.AddInterfaceImplementation(interfaceType);

            // Create implicit constructor.
            typeBuilder.DefineDefaultConstructor(MethodAttributes.Public | MethodAttributes.SpecialName);
            // Create another constructor that initializes all values.
            ILGenerator structCtorIL = typeBuilder.DefineConstructor(MethodAttributes.Public | MethodAttributes.SpecialName, CallingConventions.Standard, new Type[] { interfaceType }).GetILGenerator();

            // Override ValueType.GetHashCode.
            MethodInfo GetHashCode = typeof(ValueType).GetMethod("GetHashCode", BindingFlags.Public | BindingFlags.Instance);
            MethodBuilder GetHashCodeMBuilder = typeBuilder.DefineMethod(GetHashCode.Name, MethodAttributes.Public | MethodAttributes.Virtual, CallingConventions.HasThis, typeof(int), Type.EmptyTypes);
            ILGenerator getHashCodeIL = GetHashCodeMBuilder.GetILGenerator();
            // This 0 is the starting sum. It stays on the evaluation stack for the whole property
            // loop, and each property pushes one hash above it and then adds.
            getHashCodeIL.Emit(OpCodes.Ldc_I4_0);


            // Holds the interface getters, setters and event accessors already implemented, so the
            // method pass below does not define them again.
            List<MethodInfo> members = new List<MethodInfo>();
            // Implement properties.
            foreach (PropertyInfo property in interfaceType.GetPublicProperties())
            {
                FieldBuilder fBuilder = typeBuilder.DefineField("<" + property.Name + ">k__BackingField", property.PropertyType, FieldAttributes.Private | FieldAttributes.SpecialName);
                // The copying constructor stores the argument's current getter value into this
                // field, once per property; a write-only property has no value to copy.
                if (property.CanRead)
                {
                    structCtorIL.Emit(OpCodes.Ldarg_0);
                    structCtorIL.Emit(OpCodes.Ldarg_1);
                    // EmitCall accepts optional parameter types only for varargs methods, so other
                    // getters must be given null.
                    if ((property.GetGetMethod().CallingConvention & CallingConventions.VarArgs) == CallingConventions.VarArgs)
                        structCtorIL.EmitCall(OpCodes.Callvirt, property.GetGetMethod(), Type.EmptyTypes);
                    else
                        structCtorIL.EmitCall(OpCodes.Callvirt, property.GetGetMethod(), null);
                    structCtorIL.Emit(OpCodes.Stfld, fBuilder);
                }


                // Each property gets its own pair of labels: one for the null branch and one for
                // the point where the two branches join.
                Label nullLabel = getHashCodeIL.DefineLabel();
                Label hashMergeLabel = getHashCodeIL.DefineLabel();

                getHashCodeIL.Emit(OpCodes.Ldarg_0);
                if ((fBuilder.FieldType.IsValueType))
                    getHashCodeIL.Emit(OpCodes.Ldflda, fBuilder);
                else
                    getHashCodeIL.Emit(OpCodes.Ldfld, fBuilder);
                getHashCodeIL.Emit(OpCodes.Ldnull);
                // Comparing the loaded value unsigned against null leaves 1 for a non-null value
                // and 0 for null, so a null reference field adds 0 to the sum.
                getHashCodeIL.Emit(OpCodes.Cgt_Un);
                getHashCodeIL.Emit(OpCodes.Brfalse, nullLabel);

                getHashCodeIL.Emit(OpCodes.Ldarg_0);
                if ((fBuilder.FieldType.IsValueType))
                {
                    getHashCodeIL.Emit(OpCodes.Ldflda, fBuilder);
                    // Value-type fields are called through their address with a constrained
                    // Callvirt, so the value is boxed only when its type (an enum, or a struct
                    // without its own GetHashCode) keeps the inherited one.
                    getHashCodeIL.Emit(OpCodes.Constrained, fBuilder.FieldType);
                    getHashCodeIL.EmitCall(OpCodes.Callvirt, typeof(object).GetMethod("GetHashCode", Type.EmptyTypes), null);
                }
                else
                {
                    // Object's GetHashCode is found for every reference type, interfaces included.
                    getHashCodeIL.Emit(OpCodes.Ldfld, fBuilder);
                    getHashCodeIL.EmitCall(OpCodes.Callvirt, typeof(object).GetMethod("GetHashCode", Type.EmptyTypes), null);
                }
                // Both branches leave exactly one int above the running sum, so the stack has the
                // same shape at the join label.
                getHashCodeIL.Emit(OpCodes.Br_S, hashMergeLabel);
                getHashCodeIL.MarkLabel(nullLabel);
                getHashCodeIL.Emit(OpCodes.Ldc_I4_0);
                getHashCodeIL.Emit(OpCodes.Br_S, hashMergeLabel);

                getHashCodeIL.MarkLabel(hashMergeLabel);

                // The plain add wraps on overflow instead of throwing. For example, field hashes 5
                // and 7 build 0 + 5 + 7 = 12, and an int.MaxValue hash plus 1 wraps to
                // int.MinValue.
                getHashCodeIL.Emit(OpCodes.Add);


                PropertyBuilder pBuilder = typeBuilder.DefineProperty(property.Name, property.Attributes, property.PropertyType, null);
                // A getter that reads the backing field is defined for every property. It is bound
                // to the interface getter only when the interface declares one.
                MethodBuilder property_get = typeBuilder.DefineMethod("get_" + property.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName, property.PropertyType, Type.EmptyTypes);
                ILGenerator property_get_IL = property_get.GetILGenerator();
                property_get_IL.Emit(OpCodes.Ldarg_0);
                property_get_IL.Emit(OpCodes.Ldfld, fBuilder);
                property_get_IL.Emit(OpCodes.Ret);
                pBuilder.SetGetMethod(property_get);
                if (property.CanRead)
                {
                    typeBuilder.DefineMethodOverride(property_get, property.GetGetMethod());
                    members.Add(property.GetGetMethod());
                }

                // A setter is likewise defined for every property, even a read-only one. It
                // overrides the interface setter only when CanWrite is true, and otherwise it is
                // just a public method on the struct.
                MethodBuilder property_set = typeBuilder.DefineMethod("set_" + property.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName, null, new Type[] { property.PropertyType });
                ILGenerator property_set_IL = property_set.GetILGenerator();
                property_set_IL.Emit(OpCodes.Ldarg_0);
                property_set_IL.Emit(OpCodes.Ldarg_1);
                property_set_IL.Emit(OpCodes.Stfld, fBuilder);
                property_set_IL.Emit(OpCodes.Ret);
                pBuilder.SetSetMethod(property_set);
                if (property.CanWrite)
                {
                    typeBuilder.DefineMethodOverride(property_set, property.GetSetMethod());
                    members.Add(property.GetSetMethod());
                }
            }
            // The constructor body and the GetHashCode body were each filled in across every
            // iteration, so each one is closed only after the loop. GetHashCode returns the final
            // sum.
            structCtorIL.Emit(OpCodes.Ret);
            getHashCodeIL.Emit(OpCodes.Ret);

            // Binds the emitted method to ValueType.GetHashCode, so calls through object or
            // ValueType reach the field-based sum.
            typeBuilder.DefineMethodOverride(GetHashCodeMBuilder, GetHashCode);

            // Implement events. FlattenHierarchy does not reach base interfaces, so their members
            // are gathered from each interface the type inherits.
            Type[] interfaceTypes = new[] { interfaceType }.Concat(interfaceType.GetInterfaces()).ToArray();
            foreach (EventInfo eEventInfo in interfaceTypes.SelectMany(x => x.GetEvents(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy)))
            {
                EventBuilder eBuilder = typeBuilder.DefineEvent(eEventInfo.Name, eEventInfo.Attributes, eEventInfo.EventHandlerType);

                MethodBuilder add_Method = typeBuilder.DefineMethod("add_" + eEventInfo.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName, null, new Type[] { eEventInfo.EventHandlerType });
                // Event subscription is not supported: both the add and the remove accessors throw
                // as soon as they are called.
                add_Method.GetILGenerator().ThrowException(typeof(NotImplementedException));
                eBuilder.SetAddOnMethod(add_Method);
                typeBuilder.DefineMethodOverride(add_Method, eEventInfo.AddMethod);
                members.Add(eEventInfo.AddMethod);

                MethodBuilder remove_Method = typeBuilder.DefineMethod("remove_" + eEventInfo.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName, null, new Type[] { eEventInfo.EventHandlerType });
                remove_Method.GetILGenerator().ThrowException(typeof(NotImplementedException));
                eBuilder.SetRemoveOnMethod(remove_Method);
                typeBuilder.DefineMethodOverride(remove_Method, eEventInfo.RemoveMethod);
                members.Add(eEventInfo.RemoveMethod);
            }

            // Implement functions.
            foreach (MethodInfo item in interfaceTypes.SelectMany(x => x.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy)).Except(members))
            {
                MethodBuilder mBuilder = typeBuilder.DefineMethod(item.Name, MethodAttributes.Public | MethodAttributes.Virtual, item.ReturnType, item.GetParameters().Select(x => x.ParameterType).ToArray());
                // A generic method gets type parameters of its own, so its signature matches.
                if (item.IsGenericMethod)
                    mBuilder.DefineGenericParameters(item.GetGenericArguments().Select(x => x.Name).ToArray());
                // Each ordinary interface method throws NotImplementedException, whatever its
                // return type.
                mBuilder.GetILGenerator().ThrowException(typeof(NotImplementedException));
                typeBuilder.DefineMethodOverride(mBuilder, item);
            }

            // Finishes the type. After this call no further members can be added to the builder.
            Type returnedType = typeBuilder.CreateTypeInfo();
            // If another thread stored a type for the same interface first, that stored type is
            // returned, and the one just built is dropped.
            return mInterfaceTypeProxyValueTypeMap.GetOrAdd(interfaceType, returnedType);
        }

        /// <summary>
        /// Maps each interface to its finished proxy struct. It is shared by all callers and is
        /// thread-safe for lookups and GetOrAdd.
        /// </summary>
        private static ConcurrentDictionary<Type, Type> mInterfaceTypeProxyValueTypeMap = new ConcurrentDictionary<Type, Type>();
    }
}
