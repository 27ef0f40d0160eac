namespace Universal.Common
{
    using System;
    using System.Collections.Generic;
    using System.Numerics;

    /// <summary>
    /// A <see langword="struct"/> for representing all numerical datatypes.
    /// </summary>
    public struct Number
    {
        /// <summary>
        /// Type conversion matrices for binary operators.
        /// </summary>
        static Dictionary<Tuple<Type, Type>, Type> ConversionMatrix = new Dictionary<Tuple<Type, Type>, Type>()
        {
            {new Tuple<Type,Type>(typeof(ushort),typeof(ushort)), typeof(ushort)},
            {new Tuple<Type,Type>(typeof(ushort),typeof(short)), typeof(int)},
            {new Tuple<Type,Type>(typeof(ushort),typeof(uint)), typeof(uint)},
            {new Tuple<Type,Type>(typeof(ushort),typeof(int)), typeof(int)},
            {new Tuple<Type,Type>(typeof(ushort),typeof(ulong)), typeof(ulong)},
            {new Tuple<Type,Type>(typeof(ushort),typeof(long)), typeof(long)},
            {new Tuple<Type,Type>(typeof(ushort),typeof(float)), typeof(float)},
            {new Tuple<Type,Type>(typeof(ushort),typeof(double)), typeof(double)},
            {new Tuple<Type,Type>(typeof(ushort),typeof(decimal)), typeof(decimal)},

            {new Tuple<Type,Type>(typeof(short),typeof(ushort)), typeof(int)},
            {new Tuple<Type,Type>(typeof(short),typeof(short)), typeof(short)},
            {new Tuple<Type,Type>(typeof(short),typeof(uint)), typeof(long)},
            {new Tuple<Type,Type>(typeof(short),typeof(int)), typeof(int)},
            {new Tuple<Type,Type>(typeof(short),typeof(ulong)), typeof(long)},
            {new Tuple<Type,Type>(typeof(short),typeof(long)), typeof(long)},
            {new Tuple<Type,Type>(typeof(short),typeof(float)), typeof(float)},
            {new Tuple<Type,Type>(typeof(short),typeof(double)), typeof(double)},
            {new Tuple<Type,Type>(typeof(short),typeof(decimal)), typeof(decimal)},

            {new Tuple<Type,Type>(typeof(uint),typeof(ushort)), typeof(uint)},
            {new Tuple<Type,Type>(typeof(uint),typeof(short)), typeof(long)},
            {new Tuple<Type,Type>(typeof(uint),typeof(uint)), typeof(uint)},
            {new Tuple<Type,Type>(typeof(uint),typeof(int)), typeof(long)},
            {new Tuple<Type,Type>(typeof(uint),typeof(ulong)), typeof(ulong)},
            {new Tuple<Type,Type>(typeof(uint),typeof(long)), typeof(long)},
            {new Tuple<Type,Type>(typeof(uint),typeof(float)), typeof(float)},
            {new Tuple<Type,Type>(typeof(uint),typeof(double)), typeof(double)},
            {new Tuple<Type,Type>(typeof(uint),typeof(decimal)), typeof(decimal)},

            {new Tuple<Type,Type>(typeof(int),typeof(ushort)), typeof(int)},
            {new Tuple<Type,Type>(typeof(int),typeof(short)), typeof(int)},
            {new Tuple<Type,Type>(typeof(int),typeof(uint)), typeof(long)},
            {new Tuple<Type,Type>(typeof(int),typeof(int)), typeof(int)},
            {new Tuple<Type,Type>(typeof(int),typeof(ulong)), typeof(long)},
            {new Tuple<Type,Type>(typeof(int),typeof(long)), typeof(long)},
            {new Tuple<Type,Type>(typeof(int),typeof(float)), typeof(float)},
            {new Tuple<Type,Type>(typeof(int),typeof(double)), typeof(double)},
            {new Tuple<Type,Type>(typeof(int),typeof(decimal)), typeof(decimal)},

            {new Tuple<Type,Type>(typeof(ulong),typeof(ushort)), typeof(ulong)},
            {new Tuple<Type,Type>(typeof(ulong),typeof(short)), typeof(long)},
            {new Tuple<Type,Type>(typeof(ulong),typeof(uint)), typeof(ulong)},
            {new Tuple<Type,Type>(typeof(ulong),typeof(int)), typeof(long)},
            {new Tuple<Type,Type>(typeof(ulong),typeof(ulong)), typeof(ulong)},
            {new Tuple<Type,Type>(typeof(ulong),typeof(long)), typeof(long)},
            {new Tuple<Type,Type>(typeof(ulong),typeof(float)), typeof(float)},
            {new Tuple<Type,Type>(typeof(ulong),typeof(double)), typeof(double)},
            {new Tuple<Type,Type>(typeof(ulong),typeof(decimal)), typeof(decimal)},

            {new Tuple<Type,Type>(typeof(long),typeof(ushort)), typeof(long)},
            {new Tuple<Type,Type>(typeof(long),typeof(short)), typeof(long)},
            {new Tuple<Type,Type>(typeof(long),typeof(uint)), typeof(long)},
            {new Tuple<Type,Type>(typeof(long),typeof(int)), typeof(long)},
            {new Tuple<Type,Type>(typeof(long),typeof(ulong)), typeof(long)},
            {new Tuple<Type,Type>(typeof(long),typeof(long)), typeof(long)},
            {new Tuple<Type,Type>(typeof(long),typeof(float)), typeof(float)},
            {new Tuple<Type,Type>(typeof(long),typeof(double)), typeof(double)},
            {new Tuple<Type,Type>(typeof(long),typeof(decimal)), typeof(decimal)},

            {new Tuple<Type,Type>(typeof(float),typeof(ushort)), typeof(float)},
            {new Tuple<Type,Type>(typeof(float),typeof(short)), typeof(float)},
            {new Tuple<Type,Type>(typeof(float),typeof(uint)), typeof(float)},
            {new Tuple<Type,Type>(typeof(float),typeof(int)), typeof(float)},
            {new Tuple<Type,Type>(typeof(float),typeof(ulong)), typeof(float)},
            {new Tuple<Type,Type>(typeof(float),typeof(long)), typeof(float)},
            {new Tuple<Type,Type>(typeof(float),typeof(float)), typeof(float)},
            {new Tuple<Type,Type>(typeof(float),typeof(double)), typeof(double)},
            {new Tuple<Type,Type>(typeof(float),typeof(decimal)), typeof(float)},

            {new Tuple<Type,Type>(typeof(double),typeof(ushort)), typeof(double)},
            {new Tuple<Type,Type>(typeof(double),typeof(short)), typeof(double)},
            {new Tuple<Type,Type>(typeof(double),typeof(uint)), typeof(double)},
            {new Tuple<Type,Type>(typeof(double),typeof(int)), typeof(double)},
            {new Tuple<Type,Type>(typeof(double),typeof(ulong)), typeof(double)},
            {new Tuple<Type,Type>(typeof(double),typeof(long)), typeof(double)},
            {new Tuple<Type,Type>(typeof(double),typeof(float)), typeof(double)},
            {new Tuple<Type,Type>(typeof(double),typeof(double)), typeof(double)},
            {new Tuple<Type,Type>(typeof(double),typeof(decimal)), typeof(double)},

            // Beware - decimal casts
            {new Tuple<Type,Type>(typeof(decimal),typeof(ushort)), typeof(decimal)},
            {new Tuple<Type,Type>(typeof(decimal),typeof(short)), typeof(decimal)},
            {new Tuple<Type,Type>(typeof(decimal),typeof(uint)), typeof(decimal)},
            {new Tuple<Type,Type>(typeof(decimal),typeof(int)), typeof(decimal)},
            {new Tuple<Type,Type>(typeof(decimal),typeof(ulong)), typeof(decimal)},
            {new Tuple<Type,Type>(typeof(decimal),typeof(long)), typeof(decimal)},
            {new Tuple<Type,Type>(typeof(decimal),typeof(float)), typeof(float)},
            {new Tuple<Type,Type>(typeof(decimal),typeof(double)), typeof(double)},
            {new Tuple<Type,Type>(typeof(decimal),typeof(decimal)), typeof(decimal)},
        };

        /// <summary>
        /// ushort data.
        /// </summary>
        private ushort? mUInt16;

        /// <summary>
        /// shortdata.
        /// </summary>
        private short? mInt16;

        /// <summary>
        /// uint data.
        /// </summary>
        private uint? mUInt32;

        /// <summary>
        /// int data.
        /// </summary>
        private int? mInt32;

        /// <summary>
        /// ulong data.
        /// </summary>
        private ulong? mUInt64;

        /// <summary>
        /// long data.
        /// </summary>
        private long? mInt64;

        /// <summary>
        /// float data.
        /// </summary>
        private float? mSingle;

        /// <summary>
        /// double data.
        /// </summary>
        private double? mDouble;

        /// <summary>
        /// decmial data.
        /// </summary>
        private decimal? mDecimal;

        /// <summary>
        /// Gets a value indicating whether the number stores a <see langword="ushort"/>.
        /// </summary>
        public bool IsUInt16
        {
            get
            {
                return this.mUInt16 != null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the number stores a <see langword="short"/>.
        /// </summary>
        public bool IsInt16
        {
            get
            {
                return this.mInt16 != null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the number stores a <see langword="uint"/>.
        /// </summary>
        public bool IsUInt32
        {
            get
            {
                return this.mUInt32 != null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the number stores a <see langword="int"/>.
        /// </summary>
        public bool IsInt32
        {
            get
            {
                return this.mInt32 != null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the number stores a <see langword="ulong"/>.
        /// </summary>
        public bool IsUInt64
        {
            get
            {
                return this.mUInt64 != null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the number stores a <see langword="long"/>.
        /// </summary>
        public bool IsInt64
        {
            get
            {
                return this.mInt64 != null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the number stores a <see langword="float"/>.
        /// </summary>
        public bool IsSingle
        {
            get
            {
                return this.mSingle != null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the number stores a <see langword="double"/>.
        /// </summary>
        public bool IsDouble
        {
            get
            {
                return this.mDouble != null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the number stores a <see langword="decimal"/>.
        /// </summary>
        public bool IsDecimal
        {
            get
            {
                return this.mDecimal != null;
            }
        }

        /// <summary>
        /// Gets the numeric type stored by the <see cref="Number"/>.
        /// </summary>
        public Type NumberType
        {
            get
            {
                // Constructors leave exactly one field set, so at most one branch matches and the
                // order of the checks does not change the result.
                if (this.IsUInt16)
                {
                    return typeof(ushort);
                }
                else if (this.IsInt16)
                {
                    return typeof(short);
                }
                else if (this.IsUInt32)
                {
                    return typeof(uint);
                }
                else if (this.IsInt32)
                {
                    return typeof(int);
                }
                else if (this.IsUInt64)
                {
                    return typeof(ulong);
                }
                else if (this.IsInt64)
                {
                    return typeof(long);
                }
                else if (this.IsSingle)
                {
                    return typeof(float);
                }
                else if (this.IsDouble)
                {
                    return typeof(double);
                }
                else if (this.IsDecimal)
                {
                    return typeof(decimal);
                }
                else
                {
                    // Reached only when all nine fields are null, which is the case for
                    // default(Number). Every cast, operator and comparison on such a value ends
                    // here.
                    throw new InvalidOperationException("Number not initialized.");
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Number"/> struct to a <see langword="ushort"/>.
        /// </summary>
        /// <param name="value">The ushort component of the number.</param>
        public Number(ushort value)
        {
            // Every field is cleared before the one below is set, so after any constructor exactly
            // one field is non-null. NumberType, the casts and the operators all rely on this. It
            // also meets the rule that a struct constructor assigns every field.
            this.mUInt16 = null;
            this.mInt16 = null;
            this.mUInt32 = null;
            this.mInt32 = null;
            this.mUInt64 = null;
            this.mInt64 = null;
            this.mSingle = null;
            this.mDouble = null;
            this.mDecimal = null;

            this.mUInt16 = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Number"/> struct to a <see langword="short"/>.
        /// </summary>
        /// <param name="value">The short component of the number.</param>
        public Number(short value)
        {
            this.mUInt16 = null;
            this.mInt16 = null;
            this.mUInt32 = null;
            this.mInt32 = null;
            this.mUInt64 = null;
            this.mInt64 = null;
            this.mSingle = null;
            this.mDouble = null;
            this.mDecimal = null;

            this.mInt16 = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Number"/> struct to a <see langword="uint"/>.
        /// </summary>
        /// <param name="value">The uint component of the number.</param>
        public Number(uint value)
        {
            this.mUInt16 = null;
            this.mInt16 = null;
            this.mUInt32 = null;
            this.mInt32 = null;
            this.mUInt64 = null;
            this.mInt64 = null;
            this.mSingle = null;
            this.mDouble = null;
            this.mDecimal = null;

            this.mUInt32 = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Number"/> struct to a <see langword="int"/>.
        /// </summary>
        /// <param name="value">The int component of the number.</param>
        public Number(int value)
        {
            this.mUInt16 = null;
            this.mInt16 = null;
            this.mUInt32 = null;
            this.mInt32 = null;
            this.mUInt64 = null;
            this.mInt64 = null;
            this.mSingle = null;
            this.mDouble = null;
            this.mDecimal = null;

            this.mInt32 = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Number"/> struct to a <see langword="ulong"/>.
        /// </summary>
        /// <param name="value">The ulong component of the number.</param>
        public Number(ulong value)
        {
            this.mUInt16 = null;
            this.mInt16 = null;
            this.mUInt32 = null;
            this.mInt32 = null;
            this.mUInt64 = null;
            this.mInt64 = null;
            this.mSingle = null;
            this.mDouble = null;
            this.mDecimal = null;

            this.mUInt64 = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Number"/> struct to a <see langword="long"/>.
        /// </summary>
        /// <param name="value">The long component of the number.</param>
        public Number(long value)
        {
            this.mUInt16 = null;
            this.mInt16 = null;
            this.mUInt32 = null;
            this.mInt32 = null;
            this.mUInt64 = null;
            this.mInt64 = null;
            this.mSingle = null;
            this.mDouble = null;
            this.mDecimal = null;

            this.mInt64 = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Number"/> struct to a <see langword="float"/>.
        /// </summary>
        /// <param name="value">The float component of the number.</param>
        public Number(float value)
        {
            this.mUInt16 = null;
            this.mInt16 = null;
            this.mUInt32 = null;
            this.mInt32 = null;
            this.mUInt64 = null;
            this.mInt64 = null;
            this.mSingle = null;
            this.mDouble = null;
            this.mDecimal = null;

            this.mSingle = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Number"/> struct to a <see langword="double"/>.
        /// </summary>
        /// <param name="value">The double component of the number.</param>
        public Number(double value)
        {
            this.mUInt16 = null;
            this.mInt16 = null;
            this.mUInt32 = null;
            this.mInt32 = null;
            this.mUInt64 = null;
            this.mInt64 = null;
            this.mSingle = null;
            this.mDouble = null;
            this.mDecimal = null;

            this.mDouble = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Number"/> struct to a <see langword="decimal"/>.
        /// </summary>
        /// <param name="value">The decimal component of the number.</param>
        public Number(decimal value)
        {
            this.mUInt16 = null;
            this.mInt16 = null;
            this.mUInt32 = null;
            this.mInt32 = null;
            this.mUInt64 = null;
            this.mInt64 = null;
            this.mSingle = null;
            this.mDouble = null;
            this.mDecimal = null;

            this.mDecimal = value;
        }

        /// <summary>
        /// Converts a Number into a ushort. Convert.ToUInt16 throws OverflowException outside
        /// 0..65535, for example -1 or 70000. Fractional values round to the nearest integer with
        /// ties to even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public static implicit operator ushort(Number number)
        {
            // The branches test the fields in the same order as NumberType. Only the set field
            // matches.
            if (number.IsUInt16) { return Convert.ToUInt16(number.mUInt16.Value); }
            else if (number.IsInt16) { return Convert.ToUInt16(number.mInt16.Value); }
            else if (number.IsUInt32) { return Convert.ToUInt16(number.mUInt32.Value); }
            else if (number.IsInt32) { return Convert.ToUInt16(number.mInt32.Value); }
            else if (number.IsUInt64) { return Convert.ToUInt16(number.mUInt64.Value); }
            else if (number.IsInt64) { return Convert.ToUInt16(number.mInt64.Value); }
            else if (number.IsSingle) { return Convert.ToUInt16(number.mSingle.Value); }
            else if (number.IsDouble) { return Convert.ToUInt16(number.mDouble.Value); }
            else if (number.IsDecimal) { return Convert.ToUInt16(number.mDecimal.Value); }
            else
            {
                throw new InvalidOperationException("Cannot implicitly cast uninitialized Number.");
            }
        }
        /// <summary>
        /// Converts a <see cref="Number"/> into a <see langword="short"/>.
        /// </summary>
        /// <param name="number">The <see cref="Number"/> to convert.</param>
        /// <returns> A <see langword="short"/> object.</returns>
        public static implicit operator short(Number number)
        {
            // Values outside -32768..32767 throw OverflowException; for example, ushort 40000
            // does.
            if (number.IsUInt16) { return Convert.ToInt16(number.mUInt16.Value); }
            else if (number.IsInt16) { return Convert.ToInt16(number.mInt16.Value); }
            else if (number.IsUInt32) { return Convert.ToInt16(number.mUInt32.Value); }
            else if (number.IsInt32) { return Convert.ToInt16(number.mInt32.Value); }
            else if (number.IsUInt64) { return Convert.ToInt16(number.mUInt64.Value); }
            else if (number.IsInt64) { return Convert.ToInt16(number.mInt64.Value); }
            else if (number.IsSingle) { return Convert.ToInt16(number.mSingle.Value); }
            else if (number.IsDouble) { return Convert.ToInt16(number.mDouble.Value); }
            else if (number.IsDecimal) { return Convert.ToInt16(number.mDecimal.Value); }
            else
            {
                throw new InvalidOperationException("Cannot implicitly cast uninitialized Number.");
            }
        }

        /// <summary>
        /// Converts a <see cref="Number"/> into a <see langword="uint"/>.
        /// </summary>
        /// <param name="number">The <see cref="Number"/> to convert.</param>
        /// <returns> A <see langword="uint"/> object.</returns>
        public static implicit operator uint(Number number)
        {
            // Any negative value throws OverflowException, as does anything above 4294967295.
            if (number.IsUInt16) { return Convert.ToUInt32(number.mUInt16.Value); }
            else if (number.IsInt16) { return Convert.ToUInt32(number.mInt16.Value); }
            else if (number.IsUInt32) { return Convert.ToUInt32(number.mUInt32.Value); }
            else if (number.IsInt32) { return Convert.ToUInt32(number.mInt32.Value); }
            else if (number.IsUInt64) { return Convert.ToUInt32(number.mUInt64.Value); }
            else if (number.IsInt64) { return Convert.ToUInt32(number.mInt64.Value); }
            else if (number.IsSingle) { return Convert.ToUInt32(number.mSingle.Value); }
            else if (number.IsDouble) { return Convert.ToUInt32(number.mDouble.Value); }
            else if (number.IsDecimal) { return Convert.ToUInt32(number.mDecimal.Value); }
            else
            {
                throw new InvalidOperationException("Cannot implicitly cast uninitialized Number.");
            }
        }

        /// <summary>
        /// Converts a <see cref="Number"/> into an <see langword="int"/>.
        /// </summary>
        /// <param name="number">The <see cref="Number"/> to convert.</param>
        /// <returns>An <see langword="int"/> object.</returns>
        public static implicit operator int(Number number)
        {
            // Floating-point values round to nearest with ties to even, so 2.5 gives 2 and 3.5
            // gives 4. NaN, infinity and values outside the int range throw OverflowException.
            if (number.IsUInt16) { return Convert.ToInt32(number.mUInt16.Value); }
            else if (number.IsInt16) { return Convert.ToInt32(number.mInt16.Value); }
            else if (number.IsUInt32) { return Convert.ToInt32(number.mUInt32.Value); }
            else if (number.IsInt32) { return Convert.ToInt32(number.mInt32.Value); }
            else if (number.IsUInt64) { return Convert.ToInt32(number.mUInt64.Value); }
            else if (number.IsInt64) { return Convert.ToInt32(number.mInt64.Value); }
            else if (number.IsSingle) { return Convert.ToInt32(number.mSingle.Value); }
            else if (number.IsDouble) { return Convert.ToInt32(number.mDouble.Value); }
            else if (number.IsDecimal) { return Convert.ToInt32(number.mDecimal.Value); }
            else
            {
                throw new InvalidOperationException("Cannot implicitly cast uninitialized Number.");
            }
        }

        /// <summary>
        /// Converts a <see cref="Number"/> into an <see langword="ulong"/>.
        /// </summary>
        /// <param name="number">The <see cref="Number"/> to convert.</param>
        /// <returns>An <see langword="ulong"/> object.</returns>
        public static implicit operator ulong(Number number)
        {
            // Any negative value throws OverflowException, including -1 and -0.6, which rounds to
            // -1.
            if (number.IsUInt16) { return Convert.ToUInt64(number.mUInt16.Value); }
            else if (number.IsInt16) { return Convert.ToUInt64(number.mInt16.Value); }
            else if (number.IsUInt32) { return Convert.ToUInt64(number.mUInt32.Value); }
            else if (number.IsInt32) { return Convert.ToUInt64(number.mInt32.Value); }
            else if (number.IsUInt64) { return Convert.ToUInt64(number.mUInt64.Value); }
            else if (number.IsInt64) { return Convert.ToUInt64(number.mInt64.Value); }
            else if (number.IsSingle) { return Convert.ToUInt64(number.mSingle.Value); }
            else if (number.IsDouble) { return Convert.ToUInt64(number.mDouble.Value); }
            else if (number.IsDecimal) { return Convert.ToUInt64(number.mDecimal.Value); }
            else
            {
                throw new InvalidOperationException("Cannot implicitly cast uninitialized Number.");
            }
        }

        /// <summary>
        /// Converts a <see cref="Number"/> into a <see langword="long"/>.
        /// </summary>
        /// <param name="number">The <see cref="Number"/> to convert.</param>
        /// <returns>A <see langword="long"/> object.</returns>
        public static implicit operator long(Number number)
        {

            // A ulong above 9223372036854775807 throws OverflowException.
            if (number.IsUInt16) { return Convert.ToInt64(number.mUInt16.Value); }
            else if (number.IsInt16) { return Convert.ToInt64(number.mInt16.Value); }
            else if (number.IsUInt32) { return Convert.ToInt64(number.mUInt32.Value); }
            else if (number.IsInt32) { return Convert.ToInt64(number.mInt32.Value); }
            else if (number.IsUInt64) { return Convert.ToInt64(number.mUInt64.Value); }
            else if (number.IsInt64) { return Convert.ToInt64(number.mInt64.Value); }
            else if (number.IsSingle) { return Convert.ToInt64(number.mSingle.Value); }
            else if (number.IsDouble) { return Convert.ToInt64(number.mDouble.Value); }
            else if (number.IsDecimal) { return Convert.ToInt64(number.mDecimal.Value); }
            else
            {
                throw new InvalidOperationException("Cannot implicitly cast uninitialized Number.");
            }
        }

        /// <summary>
        /// Converts a <see cref="Number"/> into a <see langword="float"/>.
        /// </summary>
        /// <param name="number">The <see cref="Number"/> to convert.</param>
        /// <returns>A <see langword="float"/> object.</returns>
        public static implicit operator float(Number number)
        {
            // Integers beyond 24 bits can lose precision. For example, int 16777217 becomes
            // 16777216f. A double outside the float range becomes infinity.
            if (number.IsUInt16) { return Convert.ToSingle(number.mUInt16.Value); }
            else if (number.IsInt16) { return Convert.ToSingle(number.mInt16.Value); }
            else if (number.IsUInt32) { return Convert.ToSingle(number.mUInt32.Value); }
            else if (number.IsInt32) { return Convert.ToSingle(number.mInt32.Value); }
            else if (number.IsUInt64) { return Convert.ToSingle(number.mUInt64.Value); }
            else if (number.IsInt64) { return Convert.ToSingle(number.mInt64.Value); }
            else if (number.IsSingle) { return Convert.ToSingle(number.mSingle.Value); }
            else if (number.IsDouble) { return Convert.ToSingle(number.mDouble.Value); }
            else if (number.IsDecimal) { return Convert.ToSingle(number.mDecimal.Value); }
            else
            {
                throw new InvalidOperationException("Cannot implicitly cast uninitialized Number.");
            }
        }

        /// <summary>
        /// Converts a <see cref="Number"/> into a <see langword="double"/>.
        /// </summary>
        /// <param name="number">The <see cref="Number"/> to convert.</param>
        /// <returns>A <see langword="double"/> object.</returns>
        public static implicit operator double(Number number)
        {
            // A long or ulong beyond 53 bits can lose precision. For example, 9007199254740993
            // becomes 9007199254740992.0.
            if (number.IsUInt16) { return Convert.ToDouble(number.mUInt16.Value); }
            else if (number.IsInt16) { return Convert.ToDouble(number.mInt16.Value); }
            else if (number.IsUInt32) { return Convert.ToDouble(number.mUInt32.Value); }
            else if (number.IsInt32) { return Convert.ToDouble(number.mInt32.Value); }
            else if (number.IsUInt64) { return Convert.ToDouble(number.mUInt64.Value); }
            else if (number.IsInt64) { return Convert.ToDouble(number.mInt64.Value); }
            else if (number.IsSingle) { return Convert.ToDouble(number.mSingle.Value); }
            else if (number.IsDouble) { return Convert.ToDouble(number.mDouble.Value); }
            else if (number.IsDecimal) { return Convert.ToDouble(number.mDecimal.Value); }
            else
            {
                throw new InvalidOperationException("Cannot implicitly cast uninitialized Number.");
            }
        }

        /// <summary>
        /// Converts a <see cref="Number"/> into a <see langword="decimal"/>.
        /// </summary>
        /// <param name="number">The <see cref="Number"/> to convert.</param>
        /// <returns>A <see langword="decimal"/> object.</returns>
        public static implicit operator decimal(Number number)
        {
            // A float or double that is NaN, infinite or beyond about 7.9e28 in magnitude throws
            // OverflowException. A double keeps at most 15 significant digits in the result.
            if (number.IsUInt16) { return Convert.ToDecimal(number.mUInt16.Value); }
            else if (number.IsInt16) { return Convert.ToDecimal(number.mInt16.Value); }
            else if (number.IsUInt32) { return Convert.ToDecimal(number.mUInt32.Value); }
            else if (number.IsInt32) { return Convert.ToDecimal(number.mInt32.Value); }
            else if (number.IsUInt64) { return Convert.ToDecimal(number.mUInt64.Value); }
            else if (number.IsInt64) { return Convert.ToDecimal(number.mInt64.Value); }
            else if (number.IsSingle) { return Convert.ToDecimal(number.mSingle.Value); }
            else if (number.IsDouble) { return Convert.ToDecimal(number.mDouble.Value); }
            else if (number.IsDecimal) { return Convert.ToDecimal(number.mDecimal.Value); }
            else
            {
                throw new InvalidOperationException("Cannot implicitly cast uninitialized Number.");
            }
        }

        /// <summary>
        /// Converts a <see langword="ushort"/> into a <see cref="Number"/>.
        /// </summary>
        /// <param name="value">The <see langword="ushort"/> to convert.</param>
        /// <returns>A <see cref="Number"/> object.</returns>
        public static implicit operator Number(ushort value) { return new Number(value); }

        /// <summary>
        /// Converts a <see langword="short"/> into a <see cref="Number"/>.
        /// </summary>
        /// <param name="value">The <see langword="short"/> to convert.</param>
        /// <returns>A <see cref="Number"/> object.</returns>
        public static implicit operator Number(short value) { return new Number(value); }

        /// <summary>
        /// Converts a <see langword="uint"/> into a <see cref="Number"/>.
        /// </summary>
        /// <param name="value">The <see langword="uint"/> to convert.</param>
        /// <returns>A <see cref="Number"/> object.</returns>
        public static implicit operator Number(uint value) { return new Number(value); }

        /// <summary>
        /// Converts a <see langword="int"/> into a <see cref="Number"/>.
        /// </summary>
        /// <param name="value">The <see langword="int"/> to convert.</param>
        /// <returns>A <see cref="Number"/> object.</returns>
        public static implicit operator Number(int value) { return new Number(value); }

        /// <summary>
        /// Converts a <see langword="ulong"/> into a <see cref="Number"/>.
        /// </summary>
        /// <param name="value">The <see langword="ulong"/> to convert.</param>
        /// <returns>A <see cref="Number"/> object.</returns>
        public static implicit operator Number(ulong value) { return new Number(value); }

        /// <summary>
        /// Converts a <see langword="long"/> into a <see cref="Number"/>.
        /// </summary>
        /// <param name="value">The <see langword="long"/> to convert.</param>
        /// <returns>A <see cref="Number"/> object.</returns>
        public static implicit operator Number(long value) { return new Number(value); }

        /// <summary>
        /// Converts a <see langword="float"/> into a <see cref="Number"/>.
        /// </summary>
        /// <param name="value">The <see langword="float"/> to convert.</param>
        /// <returns>A <see cref="Number"/> object.</returns>
        public static implicit operator Number(float value) { return new Number(value); }

        /// <summary>
        /// Converts a <see langword="double"/> into a <see cref="Number"/>.
        /// </summary>
        /// <param name="value">The <see langword="double"/> to convert.</param>
        /// <returns>A <see cref="Number"/> object.</returns>
        public static implicit operator Number(double value) { return new Number(value); }

        /// <summary>
        /// Converts a <see langword="decimal"/> into a <see cref="Number"/>.
        /// </summary>
        /// <param name="value">The <see langword="decimal"/> to convert.</param>
        /// <returns>A <see cref="Number"/> object.</returns>
        public static implicit operator Number(decimal value) { return new Number(value); }

        /// <summary>
        /// Apply the + operator to two numbers.
        /// </summary>
        /// <param name="lhs">The left hand side of the binary operator.</param>
        /// <param name="rhs">The right hand side of the binary operator.</param>
        /// <returns>The result of the operator binary operator.</returns>
        public static Number operator +(Number lhs, Number rhs)
        {
            // Both operands' NumberType is read first, so an uninitialised operand throws
            // InvalidOperationException before the lookup. The table holds all 81 ordered pairs of
            // the nine types, so an initialised pair never misses. Tuple compares by value, so a
            // freshly built key finds its entry. For example, short -1 + uint 5 maps to long, and
            // both sides convert through Convert.ToInt64 to give long 4.
            var type = ConversionMatrix[new Tuple<Type, Type>(lhs.NumberType, rhs.NumberType)];

            if (type == typeof(ushort))
            {
                // In C#, ushort + ushort is evaluated as int, so the result Number holds an int,
                // not a ushort. For example, 65535 + 1 gives int 65536 with no wrap-around.
                return (ushort)lhs + (ushort)rhs;
            }

            if (type == typeof(short))
            {
                // short + short is evaluated as int, so the result Number holds an int.
                return (short)lhs + (short)rhs;
            }

            if (type == typeof(uint))
            {
                // uint + uint stays uint. 4294967295 + 1 wraps to 0 when unchecked and throws
                // OverflowException when checked.
                return (uint)lhs + (uint)rhs;
            }

            if (type == typeof(int))
            {
                return (int)lhs + (int)rhs;
            }

            if (type == typeof(ulong))
            {
                // ulong + ulong stays ulong, with the same unchecked wrap and checked
                // OverflowException as uint.
                return (ulong)lhs + (ulong)rhs;
            }

            if (type == typeof(long))
            {
                return (long)lhs + (long)rhs;
            }

            if (type == typeof(float))
            {
                // float + float stays float, and overflow gives infinity rather than an exception.
                return (float)lhs + (float)rhs;
            }

            if (type == typeof(double))
            {
                return (double)lhs + (double)rhs;
            }

            if (type == typeof(decimal))
            {
                return (decimal)lhs + (decimal)rhs;
            }

            // Every value in the table is one of the nine types handled above, so this is reached
            // only if the table gains a result type without a matching branch.
            throw new InvalidOperationException("Cannot apply operator to numbers of unknown types.");
        }

        /// <summary>
        /// Apply the - operator to two numbers.
        /// </summary>
        /// <param name="lhs">The left hand side of the binary operator.</param>
        /// <param name="rhs">The right hand side of the binary operator.</param>
        /// <returns>The result of the operator binary operator.</returns>
        public static Number operator -(Number lhs, Number rhs)
        {
            var type = ConversionMatrix[new Tuple<Type, Type>(lhs.NumberType, rhs.NumberType)];

            if (type == typeof(ushort))
            {
                // ushort - ushort is evaluated as int, so 3 - 5 gives int -2 rather than a wrapped
                // ushort.
                return (ushort)lhs - (ushort)rhs;
            }

            if (type == typeof(short))
            {
                return (short)lhs - (short)rhs;
            }

            if (type == typeof(uint))
            {
                // uint - uint stays uint. In an unchecked context 3u - 5u wraps to 4294967294; in
                // a checked context it throws OverflowException.
                return (uint)lhs - (uint)rhs;
            }

            if (type == typeof(int))
            {
                return (int)lhs - (int)rhs;
            }

            if (type == typeof(ulong))
            {
                // ulong - ulong stays ulong, so 3 - 5 wraps when unchecked and throws when
                // checked.
                return (ulong)lhs - (ulong)rhs;
            }

            if (type == typeof(long))
            {
                return (long)lhs - (long)rhs;
            }

            if (type == typeof(float))
            {
                return (float)lhs - (float)rhs;
            }

            if (type == typeof(double))
            {
                return (double)lhs - (double)rhs;
            }

            if (type == typeof(decimal))
            {
                return (decimal)lhs - (decimal)rhs;
            }

            throw new InvalidOperationException("Cannot apply operator to numbers of unknown types.");
        }

        /// <summary>
        /// Apply the * operator to two numbers.
        /// </summary>
        /// <param name="lhs">The left hand side of the binary operator.</param>
        /// <param name="rhs">The right hand side of the binary operator.</param>
        /// <returns>The result of the operator binary operator.</returns>
        public static Number operator *(Number lhs, Number rhs)
        {
            var type = ConversionMatrix[new Tuple<Type, Type>(lhs.NumberType, rhs.NumberType)];

            if (type == typeof(ushort))
            {
                // ushort * ushort is evaluated as int, so 300 * 300 gives int 90000 instead of
                // overflowing ushort.
                return (ushort)lhs * (ushort)rhs;
            }

            if (type == typeof(short))
            {
                return (short)lhs * (short)rhs;
            }

            if (type == typeof(uint))
            {
                return (uint)lhs * (uint)rhs;
            }

            if (type == typeof(int))
            {
                return (int)lhs * (int)rhs;
            }

            if (type == typeof(ulong))
            {
                return (ulong)lhs * (ulong)rhs;
            }

            if (type == typeof(long))
            {
                return (long)lhs * (long)rhs;
            }

            if (type == typeof(float))
            {
                return (float)lhs * (float)rhs;
            }

            if (type == typeof(double))
            {
                return (double)lhs * (double)rhs;
            }

            if (type == typeof(decimal))
            {
                return (decimal)lhs * (decimal)rhs;
            }

            throw new InvalidOperationException("Cannot apply operator to numbers of unknown types.");
        }

        /// <summary>
        /// Apply the / operator to two numbers.
        /// </summary>
        /// <param name="lhs">The left hand side of the binary operator.</param>
        /// <param name="rhs">The right hand side of the binary operator.</param>
        /// <returns>The result of the operator binary operator.</returns>
        public static Number operator /(Number lhs, Number rhs)
        {
            var type = ConversionMatrix[new Tuple<Type, Type>(lhs.NumberType, rhs.NumberType)];

            if (type == typeof(ushort))
            {
                // ushort / ushort is evaluated as int and truncates, so 7 / 2 gives int 3. A zero
                // divisor throws DivideByZeroException.
                return (ushort)lhs / (ushort)rhs;
            }

            if (type == typeof(short))
            {
                return (short)lhs / (short)rhs;
            }

            if (type == typeof(uint))
            {
                return (uint)lhs / (uint)rhs;
            }

            if (type == typeof(int))
            {
                // Integer division truncates toward zero: -7 / 2 gives -3. A zero divisor throws
                // DivideByZeroException.
                return (int)lhs / (int)rhs;
            }

            if (type == typeof(ulong))
            {
                return (ulong)lhs / (ulong)rhs;
            }

            if (type == typeof(long))
            {
                return (long)lhs / (long)rhs;
            }

            if (type == typeof(float))
            {
                // Float division by zero does not throw. It yields infinity, or NaN for 0 / 0.
                return (float)lhs / (float)rhs;
            }

            if (type == typeof(double))
            {
                return (double)lhs / (double)rhs;
            }

            if (type == typeof(decimal))
            {
                // A zero decimal divisor throws DivideByZeroException.
                return (decimal)lhs / (decimal)rhs;
            }

            throw new InvalidOperationException("Cannot apply operator to numbers of unknown types.");
        }

        /// <summary>
        /// Apply the == operator to two numbers.
        /// </summary>
        /// <param name="lhs">The left hand side of the binary operator.</param>
        /// <param name="rhs">The right hand side of the binary operator.</param>
        /// <returns>The result of the operator binary operator.</returns>
        public static bool operator ==(Number lhs, Number rhs)
        {
            // Both sides are converted to the common type from the table before comparing. For
            // example, int 1 == double 1.0 compares as double and is true. Both values must fit
            // that type, because the conversions go through Convert and throw OverflowException
            // when a value is out of range.
            var type = ConversionMatrix[new Tuple<Type, Type>(lhs.NumberType, rhs.NumberType)];

            if (type == typeof(ushort))
            {
                return (ushort)lhs == (ushort)rhs;
            }

            if (type == typeof(short))
            {
                return (short)lhs == (short)rhs;
            }

            if (type == typeof(uint))
            {
                return (uint)lhs == (uint)rhs;
            }

            if (type == typeof(int))
            {
                return (int)lhs == (int)rhs;
            }

            if (type == typeof(ulong))
            {
                return (ulong)lhs == (ulong)rhs;
            }

            if (type == typeof(long))
            {
                return (long)lhs == (long)rhs;
            }

            if (type == typeof(float))
            {
                // A NaN operand compares unequal to everything, itself included, so a Number
                // holding NaN is not == to itself.
                return (float)lhs == (float)rhs;
            }

            if (type == typeof(double))
            {
                return (double)lhs == (double)rhs;
            }

            if (type == typeof(decimal))
            {
                return (decimal)lhs == (decimal)rhs;
            }

            throw new InvalidOperationException("Cannot apply operator to numbers of unknown types.");
        }

        /// <summary>
        /// Apply the != operator to two numbers.
        /// </summary>
        /// <param name="lhs">The left hand side of the binary operator.</param>
        /// <param name="rhs">The right hand side of the binary operator.</param>
        /// <returns>The result of the operator binary operator.</returns>
        public static bool operator !=(Number lhs, Number rhs)
        {
            var type = ConversionMatrix[new Tuple<Type, Type>(lhs.NumberType, rhs.NumberType)];

            // != evaluates its own comparison rather than negating ==, so its branches have to
            // stay in step with those of ==. With NaN, != is true, which matches == being false.
            if (type == typeof(ushort))
            {
                return (ushort)lhs != (ushort)rhs;
            }

            if (type == typeof(short))
            {
                return (short)lhs != (short)rhs;
            }

            if (type == typeof(uint))
            {
                return (uint)lhs != (uint)rhs;
            }

            if (type == typeof(int))
            {
                return (int)lhs != (int)rhs;
            }

            if (type == typeof(ulong))
            {
                return (ulong)lhs != (ulong)rhs;
            }

            if (type == typeof(long))
            {
                return (long)lhs != (long)rhs;
            }

            if (type == typeof(float))
            {
                return (float)lhs != (float)rhs;
            }

            if (type == typeof(double))
            {
                return (double)lhs != (double)rhs;
            }

            if (type == typeof(decimal))
            {
                return (decimal)lhs != (decimal)rhs;
            }

            throw new InvalidOperationException("Cannot apply operator to numbers of unknown types.");
        }

        /// <summary>
        /// Gets a value indicating whether an object is equivalent to the current instance.
        /// </summary>
        /// <param name="obj">Another object to check against.</param>
        /// <returns>a value indicating whether the other object is equivalent to this instance.</returns>
        public override bool Equals(object obj)
        {
            // A null argument is never equal.
            if (obj == null)
            {
                return false;
            }

            // A boxed Number is unboxed and compared with ==, so promotion applies. For example,
            // new Number(1).Equals(new Number(1.0)) is true.
            if (obj.GetType() == this.GetType())
            {
                return this == (Number)obj;
            }
            else
            {
                // A boxed primitive is matched by its exact runtime type, wrapped in a Number, and
                // compared with ==. For example, new Number(1).Equals(1L) compares as long and is
                // true.
                if (obj.GetType() == typeof(ushort)) { return this == new Number((ushort)obj); }
                else if (obj.GetType() == typeof(short)) { return this == new Number((short)obj); }
                else if (obj.GetType() == typeof(uint)) { return this == new Number((uint)obj); }
                else if (obj.GetType() == typeof(int)) { return this == new Number((int)obj); }
                else if (obj.GetType() == typeof(ulong)) { return this == new Number((ulong)obj); }
                else if (obj.GetType() == typeof(long)) { return this == new Number((long)obj); }
                else if (obj.GetType() == typeof(float)) { return this == new Number((float)obj); }
                else if (obj.GetType() == typeof(double)) { return this == new Number((double)obj); }
                else if (obj.GetType() == typeof(decimal)) { return this == new Number((decimal)obj); }
                else { return (object)this == obj; }
            }
        }

        /// <summary>
        /// Gets a hash code that uniquely identifies the instance of this object.
        /// </summary>
        /// <returns>An <see langword="int"/> that uniquely identifies this instance.</returns>
        public override int GetHashCode()
        {
            // The hash comes from the stored field converted to float, so numbers that Equals
            // finds equal across types, such as int 1 and double 1.0, share it.
            if (this.IsUInt16) { return ((float)this.mUInt16.Value).GetHashCode(); }
            else if (this.IsInt16) { return ((float)this.mInt16.Value).GetHashCode(); }
            else if (this.IsUInt32) { return ((float)this.mUInt32.Value).GetHashCode(); }
            else if (this.IsInt32) { return ((float)this.mInt32.Value).GetHashCode(); }
            else if (this.IsUInt64) { return ((float)this.mUInt64.Value).GetHashCode(); }
            else if (this.IsInt64) { return ((float)this.mInt64.Value).GetHashCode(); }
            else if (this.IsSingle) { return this.mSingle.Value.GetHashCode(); }
            else if (this.IsDouble) { return ((float)this.mDouble.Value).GetHashCode(); }
            else if (this.IsDecimal) { return ((float)this.mDecimal.Value).GetHashCode(); }
            else
            {
                // Reached only when no field is set, as in default(Number).
                return base.GetHashCode();
            }
        }
    }
}
