/*
 * Finds the hidden field that stores an auto-implemented property's value by matching the
 * backing-field name pattern on its declaring type.
 */
using System.Linq;
using System.Reflection;

namespace Universal.Common.Reflection.Extensions
{
    public static class PropertyInfoExtensions
    {
        public static FieldInfo GetBackingField(this PropertyInfo PropertyInfo)
        {
            // Returns null when nothing matches, as for hand-written accessors; static properties
            // aren't found, since only instance fields are searched.
            return PropertyInfo.DeclaringType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SingleOrDefault(x => x.Name == "<" + PropertyInfo.Name + ">k__BackingField");
        }
    }
}
