using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

using Universal.Common.Reflection.Extensions;

namespace Universal.Common.Reflection.Emit.Extensions
{
    /// <summary>
    /// Contains extension methods for the <see cref="object"/> type.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Dynamically casts an <see cref="object"/> to the specified generic <see cref="Type"/>.
        /// This invokes a method call on the object rather than just casting it to the target interface.
        /// </summary>
        /// <typeparam name="T">The <see cref="Type"/> to which the <see cref="object"/>
        /// must be castable to.</typeparam>
        /// <param name="object">The <see cref="object"/> to cast to the specified <see cref="Type"/>.</param>
        /// <exception cref="InvalidOperationException"><typeparamref name="T"/> is not an interface.</exception>
        /// <returns>An implementation of the target interface containing the casted object as a
        /// proxy object.</returns>
        public static T As<T>(this object @object) where T : class 
        {
            if (typeof(T).IsInterface)
            {
                // The proxy constructor takes the wrapped object as its single argument. Calling
                // this on null throws NullReferenceException from GetType.
                return (T) Activator.CreateInstance(ObjectExtensions.CreateProxyInterfaceType(@object.GetType(), typeof(T)), @object);
            }
            else
            {
                throw new InvalidOperationException("Only interfaces are supported by this operation.");
            }
        }

        /// <summary>
        /// Dynamically implements the a valuetype proxy that implements the interface specified by the generic
        /// <see cref="Type"/> parameter <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">The <see cref="Type"/> to which the <see cref="object"/>
        /// must be castable to.</typeparam>
        /// <param name="object">The <see cref="object"/> to cast to the specified <see cref="Type"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="object"/> was null.</exception>
        /// <exception cref="InvalidOperationException"><typeparamref name="T"/> is not an interface; or
        /// <paramref name="object"/>'s type does not implement the <see cref="Type"/> specified by
        /// <typeparamref name="T"/>.</exception>
        /// <returns>An implementation of the target interface containing the casted object as a
        /// proxy object.</returns>
        public static T AsValueType<T>(this object @object) where T : class
        {
            if (@object == null)
                throw new ArgumentNullException("object");

            if (typeof(T).IsInterface)
            {
                if (@object.GetType().GetInterfaces().Contains(typeof(T)))
                {
                    // The object's type must list T directly among its interfaces, so an object
                    // that only has matching members is rejected here, unlike in As.
                    return (T) Activator.CreateInstance(TypeExtensions.CreateProxyValueType(typeof(T)), @object);
                }
                else
                {
                    throw new InvalidOperationException($"{@object.GetType()} does not implement {typeof(T)}.");
                }
            }
            else
            {
                throw new InvalidOperationException("Only interfaces are supported by this operation.");
            }
        }

        private static Type CreateProxyInterfaceType(Type objectType, Type interfaceType)
        {
            // Each pair of types is built once, in a dynamic assembly and module of its own; later
            // calls return the cached type. The type reuses the wrapped type's full name.
            var proxyKey = new KeyValuePair<Type, Type>(objectType, interfaceType);
            if (mProxyInterfaceTypeMap.TryGetValue(proxyKey, out Type proxyType))
            {
                return proxyType;
            }

            TypeBuilder tb = AssemblyBuilder.DefineDynamicAssembly(Assembly.GetExecutingAssembly().GetName(),
                    AssemblyBuilderAccess.Run)
                    .DefineDynamicModule("DynamicModule")
                    .DefineType(objectType.FullName, TypeAttributes.Public | TypeAttributes.Class | TypeAttributes.AutoClass | TypeAttributes.BeforeFieldInit);
            // The interface is declared before any member is defined, so the explicit overrides
            // below can bind to its members.
            tb.AddInterfaceImplementation(interfaceType);

            FieldBuilder fieldBuilder = tb.DefineField("Object", objectType, FieldAttributes.Public);

            // Define the constructor method.  
            ILGenerator ctorIL = tb.DefineConstructor(MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, CallingConventions.Standard, new Type[] { objectType }).GetILGenerator();
            // The constructor stores its argument into the Object field; no base constructor is
            // called.
            ctorIL.Emit(OpCodes.Ldarg_0);
            ctorIL.Emit(OpCodes.Ldarg_1);
            ctorIL.Emit(OpCodes.Stfld, fieldBuilder);
            ctorIL.Emit(OpCodes.Ret);

            // Every property found is forwarded, but only those with a public accessor get a body.
            // Each forwarder that matches an interface member by name is also bound to it as an
            // explicit override.
            foreach (PropertyInfo objectProperty in objectType.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
            {
                PropertyInfo interfaceProperty = interfaceType.GetProperty(objectProperty.Name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                // An indexer's accessors take its index parameters first and pass them on.
                Type[] indexTypes = objectProperty.GetIndexParameters().Select(x => x.ParameterType).ToArray();
                PropertyBuilder propertyBuilder = tb.DefineProperty(objectProperty.Name, objectProperty.Attributes, objectProperty.PropertyType, indexTypes);

                if (objectProperty.GetGetMethod(true) != null && objectProperty.GetGetMethod(true).IsPublic)
                {
                    MethodBuilder getMethodBuilder = tb.DefineMethod("get_" + objectProperty.Name, MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Virtual, objectProperty.PropertyType, indexTypes);
                    ILGenerator getIL = getMethodBuilder.GetILGenerator();
                    getIL.Emit(OpCodes.Ldarg_0);
                    getIL.Emit(objectType.IsValueType ? OpCodes.Ldflda : OpCodes.Ldfld, fieldBuilder);
                    for (int i = 0; i < indexTypes.Length; i++)
                    {
                        getIL.Emit(OpCodes.Ldarg, (short) (i + 1));
                    }
                    // A value-type target is called through the field's address with a
                    // constrained Callvirt; Callvirt is emitted even for static targets.
                    if (objectType.IsValueType) getIL.Emit(OpCodes.Constrained, objectType);
                    getIL.EmitCall(OpCodes.Callvirt, objectProperty.GetGetMethod(), null);
                    getIL.Emit(OpCodes.Ret);

                    propertyBuilder.SetGetMethod(getMethodBuilder);

                    if (interfaceProperty != null && interfaceProperty.GetGetMethod(true) != null && interfaceProperty.GetGetMethod(true).IsPublic)
                    {
                        tb.DefineMethodOverride(getMethodBuilder, interfaceProperty.GetGetMethod());
                    }
                }

                if (objectProperty.GetSetMethod(true) != null && objectProperty.GetSetMethod(true).IsPublic)
                {
                    MethodBuilder setMethodBuilder = tb.DefineMethod("set_" + objectProperty.Name, MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Virtual, null, indexTypes.Concat(new Type[] { objectProperty.PropertyType }).ToArray());
                    ILGenerator setIL = setMethodBuilder.GetILGenerator();
                    setIL.Emit(OpCodes.Ldarg_0);
                    setIL.Emit(objectType.IsValueType ? OpCodes.Ldflda : OpCodes.Ldfld, fieldBuilder);
                    for (int i = 0; i <= indexTypes.Length; i++)
                    {
                        setIL.Emit(OpCodes.Ldarg, (short) (i + 1));
                    }
                    if (objectType.IsValueType) setIL.Emit(OpCodes.Constrained, objectType);
                    setIL.EmitCall(OpCodes.Callvirt, objectProperty.GetSetMethod(), null);
                    setIL.Emit(OpCodes.Ret);

                    propertyBuilder.SetSetMethod(setMethodBuilder);

                    if (interfaceProperty != null && interfaceProperty.GetSetMethod(true) != null && interfaceProperty.GetSetMethod(true).IsPublic)
                    {
                        tb.DefineMethodOverride(setMethodBuilder, interfaceProperty.GetSetMethod());
                    }
                }
            }

            // Only public instance methods are forwarded: a static method has no instance to call
            // it on, and a non-public one, such as the protected Finalize, is not the proxy's to call.
            foreach (MethodInfo objectMethod in objectType.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).Where(x => !x.IsSpecialName && x.IsPublic && !x.IsStatic))
            {
                // The interface method is found by name and exact parameter types; a method with
                // no match becomes an extra public member.
                MethodInfo interfaceMethod = interfaceType.GetMethod(objectMethod.Name, objectMethod.GetParameters().Select(x => x.ParameterType).ToArray());
                MethodBuilder methodBuilder = tb.DefineMethod(objectMethod.Name, MethodAttributes.Public | MethodAttributes.Virtual, objectMethod.ReturnType, objectMethod.GetParameters().Select(x => x.ParameterType).ToArray());
                // A generic method gets type parameters of its own and calls the wrapped method
                // closed over them; the interface's generic method then matches it by signature.
                MethodInfo calledMethod = objectMethod.IsGenericMethod ? objectMethod.MakeGenericMethod(methodBuilder.DefineGenericParameters(objectMethod.GetGenericArguments().Select(x => x.Name).ToArray())) : objectMethod;

                ILGenerator methodIL = methodBuilder.GetILGenerator();
                methodIL.Emit(OpCodes.Ldarg_0);
                methodIL.Emit(objectType.IsValueType ? OpCodes.Ldflda : OpCodes.Ldfld, fieldBuilder);

                for (int i = 0; i < objectMethod.GetParameters().Length; i++)
                {
                    // The argument index is offset by 1 because argument 0 is the proxy itself.
                    methodIL.Emit(OpCodes.Ldarg, (short) (i + 1));
                }

                if (objectType.IsValueType) methodIL.Emit(OpCodes.Constrained, objectType);
                methodIL.EmitCall(OpCodes.Callvirt, calledMethod, null);
                methodIL.Emit(OpCodes.Ret);

                if (interfaceMethod != null)
                {
                    // Only virtual or abstract interface members can be overridden, so others are
                    // left unbound.
                    if (interfaceMethod.IsVirtual || interfaceMethod.IsAbstract)
                    {
                        tb.DefineMethodOverride(methodBuilder, interfaceMethod);
                    }
                }
            }

            foreach (EventInfo objectEvent in objectType.GetEvents(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
            {
                EventInfo interfaceEvent = interfaceType.GetEvent(objectEvent.Name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                EventBuilder eventBuilder = tb.DefineEvent(objectEvent.Name, objectEvent.Attributes, objectEvent.EventHandlerType);

                // this creates a AddXXXXEvent Method.  
                if (objectEvent.GetAddMethod(true).IsPublic)
                {
                    MethodBuilder addMethodBuilder = tb.DefineMethod(
                    "add_" + objectEvent.Name,
                   MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Virtual,
                   null, new Type[] { objectEvent.EventHandlerType });

                    ILGenerator methodIL = addMethodBuilder.GetILGenerator();
                    methodIL.Emit(OpCodes.Ldarg_0);
                    methodIL.Emit(objectType.IsValueType ? OpCodes.Ldflda : OpCodes.Ldfld, fieldBuilder);
                    methodIL.Emit(OpCodes.Ldarg_1);
                    if (objectType.IsValueType) methodIL.Emit(OpCodes.Constrained, objectType);
                    methodIL.EmitCall(OpCodes.Callvirt, objectEvent.GetAddMethod(), null);
                    methodIL.Emit(OpCodes.Ret);

                    eventBuilder.SetAddOnMethod(addMethodBuilder);

                    if (interfaceEvent != null && interfaceEvent.GetAddMethod(true).IsPublic)
                    {
                        tb.DefineMethodOverride(addMethodBuilder, interfaceEvent.GetAddMethod());
                    }
                }

                if (objectEvent.GetRemoveMethod(true).IsPublic)
                {
                    MethodBuilder removeMethodBuilder = tb.DefineMethod(
                    "remove_" + objectEvent.Name,
                   MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Virtual,
                   null, new Type[] { objectEvent.EventHandlerType });

                    ILGenerator methodIL = removeMethodBuilder.GetILGenerator();
                    methodIL.Emit(OpCodes.Ldarg_0);
                    methodIL.Emit(objectType.IsValueType ? OpCodes.Ldflda : OpCodes.Ldfld, fieldBuilder);
                    methodIL.Emit(OpCodes.Ldarg_1);
                    if (objectType.IsValueType) methodIL.Emit(OpCodes.Constrained, objectType);
                    methodIL.EmitCall(OpCodes.Callvirt, objectEvent.GetRemoveMethod(), null);
                    methodIL.Emit(OpCodes.Ret);

                    eventBuilder.SetRemoveOnMethod(removeMethodBuilder);

                    if (interfaceEvent != null && interfaceEvent.GetRemoveMethod(true).IsPublic)
                    {
                        tb.DefineMethodOverride(removeMethodBuilder, interfaceEvent.GetRemoveMethod());
                    }
                }
            }

            // CreateTypeInfo fails at this point if any interface member was left without an
            // implementation.
            return mProxyInterfaceTypeMap.GetOrAdd(proxyKey, tb.CreateTypeInfo());
        }

        private static ConcurrentDictionary<KeyValuePair<Type, Type>, Type> mProxyInterfaceTypeMap = new ConcurrentDictionary<KeyValuePair<Type, Type>, Type>();
    }
}
