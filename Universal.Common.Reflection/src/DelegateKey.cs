/*
 * Identifies a delegate by its name, return type and ordered parameter types, held as the three
 * items of a Tuple. Equality compares all three, with parameters checked position by position, and
 * the == operator routes through it. The two signature checks test a caller's argument type list
 * against the stored parameters, either by exact type or through IsImplicitlyCastableTo.
 */
using System;
using System.Collections.Generic;
using System.Linq;



using Universal.Common.Reflection.Extensions;

namespace Universal.Common.Reflection
{
   public class DelegateKey : Tuple<string, Type, IList<Type>>, ICloneable, IEquatable<DelegateKey>
   {
      #region Properties 

      public string Name => Item1;
      public Type ReturnType => Item2;
      public IList<Type> Parameters => Item3;

      #endregion

      #region Constructor 

      public DelegateKey(string aName, Type aReturnType, IList<Type> aParameters) : base(aName, aReturnType, aParameters) { }
      /// <summary>
      /// Passes the other key's Parameters reference on, so a clone shares the same list object and
      /// later edits to that list show in both keys.
      /// </summary>
      public DelegateKey(DelegateKey other) : base((other.Name), (other.ReturnType), (other.Parameters)) { }

      #endregion        
      #region IClonable 

      public object Clone()
      {
         return new DelegateKey(this);

      }
      #endregion
      #region Equatable 
      public override bool Equals(object other)
      {
         return (Equals(other as DelegateKey));

      }
      public bool Equals(DelegateKey other)
      {
         if (other is null)
            return (false);
         if (ReferenceEquals(this, other))
            return (true);
         // Requires the exact same runtime type, so an instance of a subclass never equals a plain
         // DelegateKey even when all fields match.
         if (GetType() != other.GetType())
            return (false); // Early outs 

         bool SameParameters = true;
         if (Parameters.Count() != other.Parameters.Count())
         {
            SameParameters = false;
         }
         else
         {
            for (int Curr = 0; Curr < Parameters.Count(); Curr++)
            {
               if (Parameters[Curr] != other.Parameters[Curr])
               {
                  SameParameters = false;
                  break;
               }
            }
         }
         // Name is compared by string value, while ReturnType and each parameter are compared as
         // Type objects with ==.
         return (Name == other.Name && ReturnType == other.ReturnType && SameParameters);
      }
   

      #endregion
      #region Equality/hashing  

      public static bool operator ==(DelegateKey lhs, DelegateKey rhs)
      {
         // Two null keys are equal; a null left side against a non-null right side is not.
         if (lhs is null)
         {
            if (rhs is null)
               return (true);

            return (false);
         }
         return (lhs.Equals(rhs));
      }
      public static bool operator !=(DelegateKey lhs, DelegateKey rhs)
      {
         return (!(lhs == rhs));

      }

      #endregion
      public override int GetHashCode()
      {
         // This isn't a good hash but will work for shallow ones
         return (Name.Length * ReturnType.Name.Length * Parameters.Count());
      }

      /// <summary>Checks if the parameters are castable to the function being hashed. </summary>
      public bool HasMatchingSignature(IList<Type> parameters)
      {
         // A count mismatch returns false before any element is indexed.
         if (parameters.Count != Parameters.Count)
            return (false);

         bool result = true;
         for (int Curr = 0; Curr < Parameters.Count; Curr++)
         {
            // Once result is false, && skips the cast check for the remaining positions, though
            // the loop still runs to the end.
            result = result && parameters[Curr].IsImplicitlyCastableTo(Parameters[Curr]);
         }
         return (result);
      }
      /// <summary>Checks if the parameters (parameter types) are the same type passed in</summary>
      public bool HasSameSignature(IList<Type> parameters)
      {
         if (parameters.Count != Parameters.Count)
            return (false);

         bool result = true;
         for (int Curr = 0; Curr < Parameters.Count; Curr++)
         {
            // Exact type identity is required at each position.
            result = result && parameters[Curr] == Parameters[Curr];
         }
         return (result);
      }
   }
}
