/*
 * Wraps one loosely typed value, where a null object means empty. The As* accessors cast or unbox
 * the stored object to the type the caller expects, and throw InvalidCastException on a mismatch.
 * The static helpers convert between string arrays and SValue arrays, and compare string-valued
 * arrays without regard to order.
 */
using System;

namespace Scriptorium
{
    internal struct SValue
    {
        private readonly object value;

        internal SValue(object value)
        {
            this.value = value;
        }

        internal bool IsEqualTo(SValue that)
        {
            // Uses the stored object's Equals, so this side must be non-empty. Boxed numbers
            // compare by type and by value, so 3 against 3 is true but 3 against 3L is false.
            return this.value.Equals(that.value);
        }
        
        internal bool IsEmpty
        {
            get
            {
                return this.value == null;
            }
        }

        internal bool NotEmpty
        {
            get
            {
                return this.value != null;
            }
        }

        internal GValue AsGValue
        {
            get
            {
                return new GValue(this.value);
            }
        }

        internal SValue[] AsArray
        {
            get
            {
                return (SValue[])this.value;
            }
        }

        internal int AsInt
        {
            get
            {
                // Unboxing needs an exactly boxed int; a boxed long or short fails even when the
                // number fits.
                return (int)this.value;
            }
        }

        internal float AsFloat
        {
            get
            {
                return (float)this.value;
            }
        }

        internal string AsString
        {
            get
            {
                return (string)this.value;
            }
        }

        internal DateTime AsDate
        {
            get
            {
                return (DateTime)this.value;
            }
        }

        internal DateTime AsTime
        {
            get
            {
                return (DateTime)this.value;
            }
        }

        internal static SValue Empty
        {
            get
            {
                // Same as default(SValue): the stored object is null, so IsEmpty is true.
                return new SValue();
            }
        }

        internal static SValue[] GetFromStringArray(string[] strings)
        {
            // Null and empty input both give null, so an empty array does not come back as an
            // empty array. Each element must be non-null and is trimmed, so " a " is stored as
            // "a".
            if (strings == null || strings.Length == 0)
            {
                return null;
            }
            SValue[] values = new SValue[strings.Length];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = new SValue(strings[i].Trim());
            }
            return values;
        }

        internal static string[] GetStringArray(SValue[] values)
        {
            if (values == null || values.Length == 0)
            {
                return null;
            }
            string[] strings = new string[values.Length];
            for (int i = 0; i < strings.Length; i++)
            {
                strings[i] = values[i].AsString;
            }
            return strings;
        }

        /// <summary>
        /// Order does not matter: every entry of array1 is looked for among all of array2 with
        /// ordinal string equality, so a then b matches b then a. The cost grows with the product
        /// of the two lengths.
        /// </summary>
        internal static bool AreStringArraysEquivalent(SValue[] array1, SValue[] array2)
        {
            // Two null arrays are equal.
            if (array1 == array2)
            {
                return true;
            }
            // A null array is not equal to an array of size 0.
            if (array1 == null || array2 == null)
            {
                return false;
            }
            // Arrays of different size are not equal.
            if (array1.Length != array2.Length)
            {
                return false;
            }
            for (int i1 = 0; i1 < array1.Length; i1++)
            {
                // We can't assume the same order, so compare one to all.
                bool found = false;
                for (int i2 = 0; i2 < array2.Length; i2++)
                {
                    if (array1[i1].AsString == array2[i2].AsString)
                    {
                        found = true;
                        break;
                    }
                }
                // If a string in array1 is not found in array2, we're done.
                if (!found)
                {
                    return false;
                }
            }
            // All of array1's strings appear in array2.
            return true;
        }
    }
}
