/*
 * Lets members be added to an object at runtime: setting a member stores a plain value in one
 * dictionary, or a delegate in another keyed by name, return type and parameter types. Reading a
 * member looks only at plain values, and calling one looks only at delegates. Calls are matched by
 * name and argument count, and by runtime argument types only when several delegates share that
 * count.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Universal.Common.Reflection {
    public class MutableObject : DynamicObject, ICloneable {
        protected Dictionary<string, object>          mFields;
        protected Dictionary<DelegateKey, object>     mDelegates;

        public MutableObject() {
            mFields     = new Dictionary<string, object>();
            mDelegates  = new Dictionary<DelegateKey, object>();
        }

        /// <summary>
        /// Both dictionaries are copied entry by entry, so later sets on either object stay
        /// separate while the stored objects themselves are shared.
        /// </summary>
        public MutableObject(MutableObject other) {
            mFields     = new Dictionary<string, object>(other.mFields);
            mDelegates  = new Dictionary<DelegateKey, object>(other.mDelegates);
        }

        public object Clone() {
            return new MutableObject(this);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result) {
            // Delegates are not searched here, so reading a method's name as a property fails.
            return mFields.TryGetValue(binder.Name, out result);
    }

        /// <inheritdoc />
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result) {
            var functions = mDelegates.Where(function => function.Key.Name == binder.Name && function.Key.Parameters.Count == binder.CallInfo.ArgumentCount).Select(function => function.Value);
            if (functions.Count() == 0) {
                result = null;
                return false;
            }
            else if (functions.Count() == 1) {
                // With a single candidate, argument types are not compared here and are left to
                // DynamicInvoke.
                result = ((dynamic)functions.First()).DynamicInvoke(args);
            }
            else {
                // A null argument has no type, so it matches no overload here.
                var functions2 = mDelegates.Where(function => binder.Name == function.Key.Name && function.Key.HasSameSignature(args.Select(arg => arg?.GetType()).ToList())).Select(function => function.Value);
                if(functions2.Count() == 0) {
                    result = null;
                    return false;
                }
                // If several delegates match the argument types, the first one found is used.
                result = ((dynamic)functions2.First()).DynamicInvoke(args);
            }
            return true;
    }

        /// <inheritdoc />
        public override bool TrySetMember(SetMemberBinder binder, object value) {
            if (value is Delegate) {
                // A delegate type's Invoke method carries its parameter and return types.
                var method = value.GetType().GetMethod("Invoke");
                var callSignature = method.GetParameters().Select(param => param.ParameterType).ToList();
                // Removing delegates with the same name and a matching signature first makes
                // assignment replace them rather than add another overload.
                foreach(var key in new List<DelegateKey>(mDelegates.Where(function => binder.Name == function.Key.Name && function.Key.HasSameSignature(callSignature)).ToList().Select(function => function.Key))) {
                    mDelegates.Remove(key);
                }
                mDelegates.Add(new DelegateKey(binder.Name, method.ReturnType, callSignature), value);
            }
            else {
                // Non-delegate values, null included, overwrite any earlier field of that name.
                mFields[binder.Name] = value;
            }
            return true;
        }
    }
}
