/*
 * Builds LINQ expression trees from text and maps selector expressions to the fields they read.
 * DeserializeLambdaExpression splits a lambda string into tokens tagged with their parenthesis
 * depth, held as ExpressionComponent entries. It then keeps reducing the deepest unresolved run of
 * tokens, sending single tokens to GetSingleExpression and three-token runs to
 * GetBinaryExpression; both classify operands through GetExpressionType. The lambda's
 * ParameterExpression list lives in an ExpressionUtilityData value passed by ref to each helper,
 * so names in the body resolve against the parameters built from the text before the arrow.
 * ResolveFields stands apart: it inspects a selector over T and returns the fields it reads,
 * mapping auto-properties to their generated backing fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Universal.Common.Extensions;
using Universal.Common.Reflection.Extensions;

namespace Universal.Common.Reflection
{
    /// <summary>
    /// Holds no static state; each call of the deserializer builds its own parameter list and token
    /// list, so separate calls share nothing.
    /// </summary>
    public static class ExpressionUtility
    {
        /// <summary>
        /// Deserializes a lambda expression string into a lambda expression.
        /// </summary>
        /// <param name="string">The lambda expression string to deserialize.</param>
        /// <param name="parameterTypes">The lambda parameter types.</param>
        /// <returns>The deserialized lambda expression.</returns>
        public static LambdaExpression DeserializeLambdaExpression(string @string, params Type[] parameterTypes)
        {
            // Parameter expressions are created once here and looked up by name by every helper;
            // Expression.Lambda at the end receives these same instances, so the body's parameter
            // references are the ones the lambda declares.
            ExpressionUtilityData data;
            data.parameterExpressions = new List<ParameterExpression>();

            // Splitting on the arrow must yield exactly a parameter part and a body part: "x =>
            // x.A > 1" gives two parts, while "x => y => 1" gives three and "=> 1" gives one
            // (empty entries are dropped), and both of those reach the ArgumentException below.
            string[] lambdaComponents = @string.Split(new string[] { "=>" }, StringSplitOptions.RemoveEmptyEntries);
            if (lambdaComponents.Length == 2)
            {
                // Strips surrounding parentheses and splits on commas: "(a, b)" yields "a" and
                // "b", and "()" trims down to an empty string that the split drops, giving zero
                // parameters.
                string[] lambdaParameters = lambdaComponents[0].Trim().TrimStart('(').TrimEnd(')').Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
                // Types are matched to names by position, so parameterTypes[0] types the first
                // name; "(a, b)" with a single type throws here.
                if (lambdaParameters.Length != parameterTypes.Length)
                    throw new ArgumentException("The parameter types must be specified for all lambda variables.");

                for (int i = 0; i < lambdaParameters.Length; i++)
                {
                    // The name comes from the text, so body tokens such as x.A can find this
                    // parameter later by name.
                    ParameterExpression parameterExpression = Expression.Parameter(parameterTypes[i], lambdaParameters[i]);
                    data.parameterExpressions.Add(parameterExpression);
                }

                string expressionBody = lambdaComponents[1].Trim();

                // Tokenization tags each token with the parenthesis depth at which it ends; spaces
                // and ')' end a token, while '(' only raises the depth. For "(x.A > 1) AndAlso
                // x.B" the tokens are x.A, >, 1 at depth 1 and AndAlso, x.B at depth 0.
                int level = 0;
                List<ExpressionComponent> expressionComponents = new List<ExpressionComponent>();
                StringBuilder expressionStringBuilder = new StringBuilder();
                for (int i = 0; i < expressionBody.Length; i++)
                {
                    char @char = expressionBody[i];
                    // Only raises the depth; the parenthesis character itself is never stored.
                    if (@char == '(')
                    {
                        level++;
                    }
                    else if (@char == ')')
                    {
                        // The pending token is recorded before the depth drops, so the last token
                        // inside a group keeps the group's depth; a ')' that follows another ')'
                        // or a space finds the builder empty and only lowers the depth.
                        if (expressionStringBuilder.Length > 0)
                        {
                            string expressionString = expressionStringBuilder.ToString().Trim();
                            expressionStringBuilder.Clear();

                            expressionComponents.Add
                            (
                                new ExpressionComponent
                                {
                                    Level = level,
                                    ExpressionString = expressionString
                                }
                            );
                        }

                        level--;
                    }
                    else if (@char == ' ')
                    {
                        // The length check means runs of spaces produce no empty tokens, and since
                        // the space is never appended, no token contains one.
                        if (expressionStringBuilder.Length > 0)
                        {
                            string expressionString = expressionStringBuilder.ToString().Trim();
                            expressionStringBuilder.Clear();

                            expressionComponents.Add
                            (
                                new ExpressionComponent
                                {
                                    Level = level,
                                    ExpressionString = expressionString
                                }
                            );
                        }
                    }
                    else
                    {
                        expressionStringBuilder.Append(@char);
                    }
                }

                // The last token has no trailing delimiter, so it is flushed here at whatever
                // depth remains.
                if (expressionStringBuilder.Length > 0)
                {
                    string expressionString = expressionStringBuilder.ToString().Trim();
                    expressionStringBuilder.Clear();

                    expressionComponents.Add
                    (
                        new ExpressionComponent
                        {
                            Level = level,
                            ExpressionString = expressionString
                        }
                    );
                }

                // Each pass resolves the deepest group that still holds unresolved tokens and
                // replaces it with one resolved component a level up, until every component has an
                // Expression. In the example above, x.A > 1 becomes a depth-0 component first;
                // then that result, AndAlso and x.B form three depth-0 components that reduce to
                // one AndAlso node.
                while (expressionComponents.Any(x => x.Expression == null))
                {
                    // Only unresolved components decide the depth, so already reduced components
                    // never start a pass on their own.
                    int maximumLevel = expressionComponents.Where(x => x.Expression == null).Max(x => x.Level);

                    // The first unresolved component at that depth anchors the run; IndexOf finds
                    // it by reference, since ExpressionComponent does not override equality.
                    ExpressionComponent maximumLevelExpressionComponent = expressionComponents.Find(x => x.Expression == null && x.Level == maximumLevel);
                    int maximumLevelExpressionComponentIndex = expressionComponents.IndexOf(maximumLevelExpressionComponent);

                    // The run is the contiguous stretch of components at the anchor's depth,
                    // resolved or not, so a reduced subexpression can serve as an operand next to
                    // unresolved tokens.
                    List<ExpressionComponent> localMaximumLevelExpressionComponents = new List<ExpressionComponent>();
                    {
                        localMaximumLevelExpressionComponents.Add(maximumLevelExpressionComponent);

                        // Scanning forward stops at the first component of another depth, which
                        // marks the group boundary.
                        for (int i = maximumLevelExpressionComponentIndex + 1; i < expressionComponents.Count; i++)
                        {
                            if (expressionComponents[i].Level == maximumLevel)
                            {
                                localMaximumLevelExpressionComponents.Add(expressionComponents[i]);
                                continue;
                            }

                            break;
                        }

                        // Scanning backward with Insert(0) keeps the run in source order.
                        for (int i = maximumLevelExpressionComponentIndex - 1; i >= 0; i--)
                        {
                            if (expressionComponents[i].Level == maximumLevel)
                            {
                                localMaximumLevelExpressionComponents.Insert(0, expressionComponents[i]);
                                continue;
                            }

                            break;
                        }
                    }

                    // Position of the run's first element, where its replacement is inserted after
                    // the run is removed.
                    int localMaximumLevelExpressionComponentsIndex = expressionComponents.IndexOf(localMaximumLevelExpressionComponents.First());

                    // Three components are read as operand, operator, operand.
                    if (localMaximumLevelExpressionComponents.Count == 3)
                    {
                        Expression expression = GetBinaryExpression(localMaximumLevelExpressionComponents[0], localMaximumLevelExpressionComponents[1], localMaximumLevelExpressionComponents[2], ref data);

                        expressionComponents.RemoveRange(localMaximumLevelExpressionComponentsIndex, 3);
                        // The replacement sits one level up so it merges with the enclosing
                        // group's tokens; its ExpressionString joins the three texts and appears
                        // in error messages of later reductions.
                        expressionComponents.Insert
                        (
                            localMaximumLevelExpressionComponentsIndex,
                            new ExpressionComponent
                            {
                                Level = maximumLevel - 1,
                                ExpressionString = string.Join(" ", localMaximumLevelExpressionComponents.Select(x => x.ExpressionString)),
                                Expression = expression
                            }
                        );
                    }
                    else if (localMaximumLevelExpressionComponents.Count == 1)
                    {
                        // A lone component at its depth, such as the body of "x => x.IsActive" or
                        // a single parenthesised token, becomes an expression directly.
                        Expression expression = GetSingleExpression(localMaximumLevelExpressionComponents[0], ref data);

                        expressionComponents.RemoveAt(localMaximumLevelExpressionComponentsIndex);
                        expressionComponents.Insert
                        (
                            localMaximumLevelExpressionComponentsIndex,
                            new ExpressionComponent
                            {
                                Level = maximumLevel - 1,
                                ExpressionString = localMaximumLevelExpressionComponents[0].ExpressionString,
                                Expression = expression
                            }
                        );
                    }
                    else
                    {
                        // Any other run length is unsupported: "x.A > 1 AndAlso x.B" without
                        // parentheses leaves five depth-0 tokens and lands here, so each operator
                        // pair in a chain needs its own parentheses.
                        throw new NotImplementedException("Cannot resolve the following set of expressions:\n" + string.Join("\n", localMaximumLevelExpressionComponents.Select(x => x.ExpressionString)));
                    }
                }

                // Single throws InvalidOperationException unless exactly one component remains
                // after the reductions.
                return Expression.Lambda(expressionComponents.Single().Expression, data.parameterExpressions.ToArray());
            }
            else
            {
                throw new ArgumentException("The expression must be a lambda containing a lambda operator.");
            }
        }

        /// <summary>
        /// Maps a selector over T to the fields behind it. A single member access gives one field,
        /// and an anonymous-type projection gives one field per initializer in argument order, so x
        /// =&gt; new { x.Id, x.Name } yields two. Auto-properties are returned as their
        /// compiler-generated backing fields, not as properties.
        /// </summary>
        public static IEnumerable<FieldInfo> ResolveFields<T>(Expression<Func<T, object>> expression)
        {
            if (expression.Parameters.Count == 1)
            {
                ParameterExpression parameter = expression.Parameters[0];
                // A value-type member comes boxed in a Convert node, which is looked through.
                Expression body = expression.Body.NodeType == ExpressionType.Convert ? ((UnaryExpression)expression.Body).Operand : expression.Body;
                if (body.NodeType == ExpressionType.MemberAccess)
                {
                    MemberExpression memberExpression = (MemberExpression)body;

                    if (typeof(FieldInfo).IsAssignableFrom(memberExpression.Member.GetType()))
                    {
                        FieldInfo fieldInfo = (FieldInfo)memberExpression.Member;
                        return new FieldInfo[] { fieldInfo };
                    }
                    else if (typeof(PropertyInfo).IsAssignableFrom(memberExpression.Member.GetType()))
                    {
                        PropertyInfo propertyInfo = (PropertyInfo)memberExpression.Member;
                        // Backing fields are searched on the parameter type T by the
                        // "<Name>k__BackingField" name the C# compiler gives auto-property
                        // storage; Type.GetFields does not return private fields declared on base
                        // classes, so an inherited auto-property, or a property with its own
                        // accessor bodies, ends in the exception below.
                        FieldInfo backingFieldInfo = parameter.Type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SingleOrDefault(x => x.Name == $"<{propertyInfo.Name}>k__BackingField");
                        if (backingFieldInfo != null)
                        {
                            return new FieldInfo[] { backingFieldInfo };
                        }
                        else
                        {
                            throw new InvalidOperationException($"No generated backing field found for property {propertyInfo.Name}.");
                        }
                    }
                    else
                    {
                        throw new ArgumentException("The provided expression must represent access of a field or property.");
                    }
                }
                else if (expression.Body.NodeType == ExpressionType.New)
                {
                    // Anonymous-type construction is read from the original body; an anonymous
                    // object is a reference type, so no boxing Convert node surrounds it.
                    if (expression.Body.Type.IsAnonymous())
                    {
                        NewExpression newExpression = (NewExpression)expression.Body;

                        List<FieldInfo> fieldInfos = new List<FieldInfo>();

                        // Each constructor argument is one projected member, in the order written
                        // in the initializer.
                        foreach (Expression initializer in newExpression.Arguments)
                        {
                            if (initializer.NodeType == ExpressionType.MemberAccess)
                            {
                                MemberExpression memberExpression = (MemberExpression)initializer;

                                // The declaring type must be exactly T, so members inherited from
                                // a base type, or members reached through another object whose
                                // type is not T, are rejected.
                                if (memberExpression.Member.DeclaringType != typeof(T))
                                {
                                    throw new ArgumentException("The member access initializers must be from the given object type.");
                                }

                                if (typeof(FieldInfo).IsAssignableFrom(memberExpression.Member.GetType()))
                                {
                                    FieldInfo fieldInfo = (FieldInfo)memberExpression.Member;
                                    fieldInfos.Add(fieldInfo);
                                }
                                else if (typeof(PropertyInfo).IsAssignableFrom(memberExpression.Member.GetType()))
                                {
                                    PropertyInfo propertyInfo = (PropertyInfo)memberExpression.Member;
                                    // Same backing-field lookup as the single-member case, but a
                                    // failure here raises ArgumentException instead of
                                    // InvalidOperationException.
                                    FieldInfo backingFieldInfo = parameter.Type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SingleOrDefault(x => x.Name == $"<{propertyInfo.Name}>k__BackingField");
                                    if (backingFieldInfo != null)
                                    {
                                        fieldInfos.Add(backingFieldInfo);
                                    }
                                    else
                                    {
                                        throw new ArgumentException($"No backing field found for property {propertyInfo.Name}.");
                                    }
                                }
                            }
                            else
                            {
                                // Computed initializers such as Total = x.A + x.B are not member
                                // accesses and are rejected.
                                throw new ArgumentException("Initializers must contain only field or properties from the original object using a member access expression.");
                            }
                        }

                        // An empty projection, new { }, has no arguments and yields an empty list.
                        return fieldInfos;
                    }
                    else
                    {
                        throw new ArgumentException("The provided expression must represent member access or new object construction for an anonymous type.");
                    }
                }
                else
                {
                    throw new ArgumentException("The provided expression must represent member access or new object construction for an anonymous type.");
                }
            }
            else
            {
                throw new ArgumentException("The provided expression must have one argument.");
            }
        }

        /// <summary>
        /// Classifies one token by its text so callers know how to build it. Order matters: a token
        /// equal to a parameter name wins over everything else, and a dotted token counts as member
        /// access only when it begins with a parameter name and a dot, so "1.5" falls through to
        /// the numeric check. An operator token in an operand position gets an operator node type,
        /// which the callers do not build, so it ends in their NotImplementedException.
        /// </summary>
        private static ExpressionType GetExpressionType(string expressionString, ref ExpressionUtilityData data)
        {
            if (data.parameterExpressions.Select(x => x.Name).Contains(expressionString))
                return ExpressionType.Parameter;

            if (expressionString.Contains('.'))
            {
                if (data.parameterExpressions.Select(x => x.Name).Any(x => expressionString.StartsWith(x + ".")))
                    return ExpressionType.MemberAccess;
            }

            if (expressionString == "AndAlso")
                return ExpressionType.AndAlso;

            if (expressionString == "OrElse")
                return ExpressionType.OrElse;

            if (expressionString == "==")
                return ExpressionType.Equal;

            if (expressionString == "!=")
                return ExpressionType.NotEqual;

            if (expressionString == "!")
                return ExpressionType.Not;

            if (expressionString == ">=")
                return ExpressionType.GreaterThanOrEqual;

            if (expressionString == ">")
                return ExpressionType.GreaterThan;

            if (expressionString == "<")
                return ExpressionType.LessThan;

            if (expressionString == "<=")
                return ExpressionType.LessThanOrEqual;

            if (expressionString == "+")
                return ExpressionType.Add;

            if (expressionString == "-")
                return ExpressionType.Subtract;

            if (expressionString == "*")
                return ExpressionType.Multiply;

            if (expressionString == "/")
                return ExpressionType.Divide;

            // Boolean literals are accepted only in this exact casing, the same text that bool's
            // ToString produces.
            if (expressionString == "True" || expressionString == "False")
                return ExpressionType.Constant;

            // At least two characters are required so that a lone quote is not read as both the
            // opening and the closing quote.
            if (expressionString.Length >= 2 && expressionString.First() == '"' && expressionString.Last() == '"')
                return ExpressionType.Constant;

            // double.TryParse uses the current culture, so the decimal separator it accepts
            // depends on it; tokens such as "5" or "2.5" pass with the usual settings.
            if (double.TryParse(expressionString, out double @double))
                return ExpressionType.Constant;

            // Anything else, such as an identifier that names no parameter, is unsupported.
            throw new NotImplementedException($"Cannot resolve {expressionString} to an expression type.");
        }

        /// <summary>
        /// Builds a binary node from operand, operator and operand components. Operands are
        /// resolved in two passes: parameters and member accesses on both sides first, then
        /// literals, so that an integer literal can take its numeric type from the other, already
        /// typed side. An operand that already carries an Expression from an earlier reduction is
        /// used as it is. Resolved operands are stored on the passed-in components, which the
        /// caller removes after inserting the result.
        /// </summary>
        private static Expression GetBinaryExpression(
            ExpressionComponent lhsExpressionComponent,
            ExpressionComponent middleExpressionComponent,
            ExpressionComponent rhsExpressionComponent,
            ref ExpressionUtilityData data)
        {
            string middleExpressionString = middleExpressionComponent.ExpressionString;

            ExpressionType expressionType;
            // The middle token must be one of these operators; anything else, including a
            // parameter or literal in that position, throws NotImplementedException before the
            // operands are touched.
            if (middleExpressionString == "AndAlso")
            {
                expressionType = ExpressionType.AndAlso;
            }
            else if (middleExpressionString == "OrElse")
            {
                expressionType = ExpressionType.OrElse;
            }
            else if (middleExpressionString == "==")
            {
                expressionType = ExpressionType.Equal;
            }
            else if (middleExpressionString == "!=")
            {
                expressionType = ExpressionType.NotEqual;
            }
            else if (middleExpressionString == "!")
            {
                expressionType = ExpressionType.Not;
            }
            else if (middleExpressionString == ">=")
            {
                expressionType = ExpressionType.GreaterThanOrEqual;
            }
            else if (middleExpressionString == ">")
            {
                expressionType = ExpressionType.GreaterThan;
            }
            else if (middleExpressionString == "<")
            {
                expressionType = ExpressionType.LessThan;
            }
            else if (middleExpressionString == "<=")
            {
                expressionType = ExpressionType.LessThanOrEqual;
            }
            else if (middleExpressionString == "+")
            {
                expressionType = ExpressionType.Add;
            }
            else if (middleExpressionString == "-")
            {
                expressionType = ExpressionType.Subtract;
            }
            else if (middleExpressionString == "*")
            {
                expressionType = ExpressionType.Multiply;
            }
            else if (middleExpressionString == "/")
            {
                expressionType = ExpressionType.Divide;
            }
            else
            {
                throw new NotImplementedException();
            }

            // First pass, left side: only parameter and member-access tokens are resolved here;
            // literals wait for the second pass.
            if (lhsExpressionComponent.Expression == null)
            {
                string lhsExpressionString = lhsExpressionComponent.ExpressionString;
                ExpressionType lhsImpliedExpressionType = GetExpressionType(lhsExpressionString, ref data);

                if (lhsImpliedExpressionType == ExpressionType.Parameter)
                {
                    lhsExpressionComponent.Expression = data.parameterExpressions.Single(x => x.Name == lhsExpressionString);
                }
                else if (lhsImpliedExpressionType == ExpressionType.MemberAccess)
                {
                    // The token is split at dots, and only the first two pieces, parameter name
                    // and member name, are used.
                    string parameterName = lhsExpressionString.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                    string memberName = lhsExpressionString.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();

                    ParameterExpression parameterExpression = data.parameterExpressions.Single(x => x.Name == parameterName);

                    // The member is looked up by name among the type's runtime fields, then
                    // properties, then methods (these also return non-public members), taking the
                    // first match; when nothing matches, MakeMemberAccess receives null and
                    // throws.
                    lhsExpressionComponent.Expression = Expression.MakeMemberAccess
                    (
                        parameterExpression,
                        (MemberInfo)parameterExpression.Type.GetRuntimeFields().FirstOrDefault(x => x.Name == memberName) ??
                        (MemberInfo)parameterExpression.Type.GetRuntimeProperties().FirstOrDefault(x => x.Name == memberName) ??
                        (MemberInfo)parameterExpression.Type.GetRuntimeMethods().FirstOrDefault(x => x.Name == memberName)
                    );
                }
            }

            // Same resolution for the right side; in "x.Price > 5" the right side stays unresolved
            // until the literal pass.
            if (rhsExpressionComponent.Expression == null)
            {
                string rhsExpressionString = rhsExpressionComponent.ExpressionString;
                ExpressionType rhsImpliedExpressionType = GetExpressionType(rhsExpressionString, ref data);

                if (rhsImpliedExpressionType == ExpressionType.Parameter)
                {
                    rhsExpressionComponent.Expression = data.parameterExpressions.Single(x => x.Name == rhsExpressionString);
                }
                else if (rhsImpliedExpressionType == ExpressionType.MemberAccess)
                {
                    string parameterName = rhsExpressionString.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                    string memberName = rhsExpressionString.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();

                    ParameterExpression parameterExpression = data.parameterExpressions.Single(x => x.Name == parameterName);

                    rhsExpressionComponent.Expression = Expression.MakeMemberAccess
                    (
                        parameterExpression,
                        (MemberInfo)parameterExpression.Type.GetRuntimeFields().FirstOrDefault(x => x.Name == memberName) ??
                        (MemberInfo)parameterExpression.Type.GetRuntimeProperties().FirstOrDefault(x => x.Name == memberName) ??
                        (MemberInfo)parameterExpression.Type.GetRuntimeMethods().FirstOrDefault(x => x.Name == memberName)
                    );
                }
            }

            // Second pass: literals. The left side goes first, so "5 < x.Price" with a double
            // Price parses 5 as double, whereas in "5 < 7" the right side is still null and 5
            // becomes int.
            if (lhsExpressionComponent.Expression == null)
            {
                string lhsExpressionString = lhsExpressionComponent.ExpressionString;
                ExpressionType lhsImpliedExpressionType = GetExpressionType(lhsExpressionString, ref data);

                if (lhsImpliedExpressionType == ExpressionType.Constant)
                {
                    // A quoted token becomes a string constant with the quotes removed, so the
                    // token "Bob" in quotes gives the string Bob.
                    if (lhsExpressionString.Length >= 2 && lhsExpressionString.First() == '"' && lhsExpressionString.Last() == '"')
                    {
                        lhsExpressionComponent.Expression = Expression.Constant(lhsExpressionString.Substring(1, lhsExpressionString.Length - 2));
                    }
                    else if (lhsExpressionString.All(x => "-0123456789".Contains(x)))
                    {
                        // An integer-looking literal follows the other side's type when that is
                        // double or float; otherwise, including when the other side is still
                        // unresolved, it becomes int.
                        if (rhsExpressionComponent.Expression != null && rhsExpressionComponent.Expression.Type == typeof(double))
                        {
                            lhsExpressionComponent.Expression = Expression.Constant(lhsExpressionString.Parse<double>());
                        }
                        else if (rhsExpressionComponent.Expression != null && rhsExpressionComponent.Expression.Type == typeof(float))
                        {
                            lhsExpressionComponent.Expression = Expression.Constant(lhsExpressionString.Parse<float>());
                        }
                        else
                        {
                            lhsExpressionComponent.Expression = Expression.Constant(lhsExpressionString.Parse<int>());
                        }
                    }
                    else if (lhsExpressionString.All(x => "-0123456789.".Contains(x)))
                    {
                        // A literal with a decimal point is always double, whatever the other
                        // side's type.
                        lhsExpressionComponent.Expression = Expression.Constant(lhsExpressionString.Parse<double>());
                    }
                    else if (lhsExpressionString == "True" || lhsExpressionString == "False")
                    {
                        // True and False become bool constants.
                        lhsExpressionComponent.Expression = Expression.Constant(lhsExpressionString.Parse<bool>());
                    }
                    else
                    {
                        throw new ArgumentException($"{lhsExpressionString} cannot be resolved as a constant expression.");
                    }
                }
            }

            // By now the left side holds its final Expression whenever it could be resolved, so
            // "x.Rate == 3" with a float Rate parses 3 as float.
            if (rhsExpressionComponent.Expression == null)
            {
                string rhsExpressionString = rhsExpressionComponent.ExpressionString;
                ExpressionType rhsImpliedExpressionType = GetExpressionType(rhsExpressionString, ref data);

                if (rhsImpliedExpressionType == ExpressionType.Constant)
                {
                    if (rhsExpressionString.Length >= 2 && rhsExpressionString.First() == '"' && rhsExpressionString.Last() == '"')
                    {
                        rhsExpressionComponent.Expression = Expression.Constant(rhsExpressionString.Substring(1, rhsExpressionString.Length - 2));
                    }
                    else if (rhsExpressionString.All(x => "-0123456789".Contains(x)))
                    {
                        if (lhsExpressionComponent.Expression != null && lhsExpressionComponent.Expression.Type == typeof(double))
                        {
                            rhsExpressionComponent.Expression = Expression.Constant(rhsExpressionString.Parse<double>());
                        }
                        else if (lhsExpressionComponent.Expression != null && lhsExpressionComponent.Expression.Type == typeof(float))
                        {
                            rhsExpressionComponent.Expression = Expression.Constant(rhsExpressionString.Parse<float>());
                        }
                        else
                        {
                            rhsExpressionComponent.Expression = Expression.Constant(rhsExpressionString.Parse<int>());
                        }
                    }
                    else if (rhsExpressionString.All(x => "-0123456789.".Contains(x)))
                    {
                        rhsExpressionComponent.Expression = Expression.Constant(rhsExpressionString.Parse<double>());
                    }
                    else if (rhsExpressionString == "True" || rhsExpressionString == "False")
                    {
                        rhsExpressionComponent.Expression = Expression.Constant(rhsExpressionString.Parse<bool>());
                    }
                    else
                    {
                        throw new ArgumentException($"{rhsExpressionString} cannot be resolved as a constant expression.");
                    }
                }
            }

            // Both sides must hold expressions at this point; a side whose token GetExpressionType
            // classed as an operator is still null and ends here.
            if (lhsExpressionComponent.Expression == null || rhsExpressionComponent.Expression == null)
                throw new NotImplementedException();

            // and or
            if (expressionType == ExpressionType.AndAlso)
            {
                // The Expression factories insert no conversions, so the operands must already
                // have types the operator accepts; AndAlso and OrElse need bool operands, such as
                // two comparison results.
                return Expression.AndAlso(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
            }
            else if (expressionType == ExpressionType.OrElse)
            {
                return Expression.OrElse(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
            }

            // comparison
            else if (expressionType == ExpressionType.Equal)
            {
                // For comparisons the two operand types must match, which is why integer literals
                // were typed after their partner operand above.
                return Expression.Equal(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
            }
            else if (expressionType == ExpressionType.NotEqual)
            {
                return Expression.NotEqual(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
            }
            else if (expressionType == ExpressionType.GreaterThan)
            {
                return Expression.GreaterThan(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
            }
            else if (expressionType == ExpressionType.GreaterThanOrEqual)
            {
                return Expression.GreaterThanOrEqual(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
            }
            else if (expressionType == ExpressionType.LessThan)
            {
                return Expression.LessThan(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
            }
            else if (expressionType == ExpressionType.LessThanOrEqual)
            {
                return Expression.LessThanOrEqual(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
            }

            // math
            else if (expressionType == ExpressionType.Add)
            {
                // Arithmetic keeps the operand type: x.Price * 2 with a double Price multiplies
                // two doubles, because the literal 2 was parsed as double.
                return Expression.Add(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
            }
            else if (expressionType == ExpressionType.Subtract)
            {
                return Expression.Subtract(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
            }
            else if (expressionType == ExpressionType.Multiply)
            {
                return Expression.Multiply(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
            }
            else if (expressionType == ExpressionType.Divide)
            {
                return Expression.Divide(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
            }

            else
            {
                throw new NotImplementedException($"The expression {expressionType} is not currently supported.");
            }
        }

        /// <summary>
        /// Builds an expression from a component that stands alone at its depth. Unlike
        /// GetBinaryExpression there is no partner operand to infer a type from, so integer
        /// literals are always int, and "() =&gt; 42" yields an int constant.
        /// </summary>
        private static Expression GetSingleExpression(
            ExpressionComponent expressionComponent,
            ref ExpressionUtilityData data)
        {
            ExpressionType impliedExpressionType = GetExpressionType(expressionComponent.ExpressionString, ref data);

            if (impliedExpressionType == ExpressionType.Parameter)
            {
                // A bare parameter name returns the parameter itself, as in "x => x".
                return data.parameterExpressions.Single(x => x.Name == expressionComponent.ExpressionString);
            }
            else if (impliedExpressionType == ExpressionType.Constant)
            {
                // Literals are tried in the same order as in the binary case: quoted string,
                // integer, decimal, then boolean.
                if (expressionComponent.ExpressionString.Length >= 2 && expressionComponent.ExpressionString.First() == '"' && expressionComponent.ExpressionString.Last() == '"')
                {
                    return Expression.Constant(expressionComponent.ExpressionString.Substring(1, expressionComponent.ExpressionString.Length - 2));
                }
                else if (expressionComponent.ExpressionString.All(x => "-0123456789".Contains(x)))
                {
                    return Expression.Constant(expressionComponent.ExpressionString.Parse<int>());
                }
                else if (expressionComponent.ExpressionString.All(x => "-0123456789.".Contains(x)))
                {
                    return Expression.Constant(expressionComponent.ExpressionString.Parse<double>());
                }
                else if (expressionComponent.ExpressionString == "True" || expressionComponent.ExpressionString == "False")
                {
                    return Expression.Constant(expressionComponent.ExpressionString.Parse<bool>());
                }
                else
                {
                    throw new ArgumentException($"{expressionComponent.ExpressionString} cannot be resolved as a {impliedExpressionType} expression.");
                }
            }
            else if (impliedExpressionType == ExpressionType.MemberAccess)
            {
                // Member access is resolved exactly as for binary operands, by parameter name and
                // the first member name after the dot.
                string parameterName = expressionComponent.ExpressionString.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                string memberName = expressionComponent.ExpressionString.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();

                ParameterExpression parameterExpression = data.parameterExpressions.Single(x => x.Name == parameterName);

                return Expression.MakeMemberAccess
                (
                    parameterExpression,
                    (MemberInfo)parameterExpression.Type.GetRuntimeFields().FirstOrDefault(x => x.Name == memberName) ??
                    (MemberInfo)parameterExpression.Type.GetRuntimeProperties().FirstOrDefault(x => x.Name == memberName) ??
                    (MemberInfo)parameterExpression.Type.GetRuntimeMethods().FirstOrDefault(x => x.Name == memberName)
                );
            }
            else
            {
                // An operator token standing alone, such as a lone "+", cannot form an expression
                // and throws here.
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// One token or reduced subexpression in the flat list that DeserializeLambdaExpression
        /// reduces; instances are located in that list by reference.
        /// </summary>
        internal class ExpressionComponent
        {
            /// <summary>
            /// The depth at which the token was closed, or for a reduced component one less than
            /// the depth of the group it replaced.
            /// </summary>
            public int Level { get; set; }
            /// <summary>
            /// Raw token text, or for a reduced component its parts joined by spaces; used to
            /// classify and build unresolved tokens and to report unsupported runs.
            /// </summary>
            public string ExpressionString { get; set; }
            /// <summary>
            /// Null until resolved; the reduction loop ends only when every component has one.
            /// </summary>
            public Expression Expression { get; set; }
        }

        /// <summary>
        /// Per-call parse state passed by ref to every helper, wrapping the parameter list so all
        /// helpers read the same list instance.
        /// </summary>
        private struct ExpressionUtilityData
        {
            /// <summary>
            /// Lambda parameters in declaration order; lookups use Single by name, so two
            /// parameters with the same name make those lookups throw.
            /// </summary>
            public List<ParameterExpression> parameterExpressions;
        }
    }
}
