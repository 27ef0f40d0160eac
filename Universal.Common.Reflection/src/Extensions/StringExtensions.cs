using System;
using System.Linq;
using System.Linq.Expressions;

namespace Universal.Common.Reflection.Extensions
{
    /// <summary>
    /// Contains extension methods for the <see cref="string"/> type.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Converts the specified <see cref="string"/> to a <typeparamref name="T"/>, where
        /// <typeparamref name="T"/> is a <see cref="Delegate"/> derived from <see cref="Func{TResult}"/> or
        /// <see cref="Action"/>.
        /// </summary>
        /// <typeparam name="T">The <see cref="Delegate"/> to which to convert the string.</typeparam>
        /// <param name="string">The string to convert to a <typeparamref name="T"/>.</param>
        /// <returns>The converted string as a compiled delegate.</returns>
        /// <exception cref="ArgumentException"><typeparamref name="T"/> is not a <see cref="Delegate"/> derived from
        /// <see cref="Func{TResult}"/> or <see cref="Action"/>.</exception>
        public static T ToDelegate<T>(this string @string) where T: Delegate
        {
            // The check is by full type name, so any delegate whose name starts with System.Func
            // or System.Action is accepted, and every other delegate type is rejected.
            if (typeof(T).FullName.StartsWith("System.Func"))
            {
                // The last generic argument of a Func is its return type, so it is dropped from
                // the parameter list; Func<int, string, bool> yields two parameters, int and
                // string.
                int funcParameterCount = typeof(T).GetGenericArguments().Length - 1;
                // The double cast through object lets the compiled Delegate be returned as T; it
                // throws InvalidCastException if the compiled signature does not match T.
                return (T) (object) @string.ToLambdaExpression(typeof(T).GetGenericArguments().Take(funcParameterCount).ToArray()).Compile();
            }
            else if (typeof(T).FullName.StartsWith("System.Action"))
            {
                // Every generic argument of an Action is a parameter; a non-generic Action gives
                // an empty array and so a parameterless lambda.
                return (T) (object) @string.ToLambdaExpression(typeof(T).GetGenericArguments()).Compile();
            }
            else
            {
                throw new ArgumentException("Only delegate types deriving from System.Func or System.Action are supported.");
            }
        }

        /// <summary>
        /// Converts the specified <see cref="string"/> to a <see cref="LambdaExpression"/> that may be evaluated at a
        /// later time.
        /// </summary>
        /// <param name="string">The string to convert to a <see cref="LambdaExpression"/>.</param>
        /// <param name="parameterTypes">The types of the parameters of the <see cref="LambdaExpression"/>.</param>
        /// <returns>The converted string as a <see cref="LambdaExpression"/>.</returns>
        public static LambdaExpression ToLambdaExpression(this string @string, params Type[] parameterTypes)
        {
            // Parsing is delegated entirely; the parameter types are passed in declaration order.
            return ExpressionUtility.DeserializeLambdaExpression(@string, parameterTypes);
        }
    }
}
