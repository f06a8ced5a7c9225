/*
 * Attaches text values to integer-backed items. StringEnumAttribute holds one or more strings for
 * an enum field, and StringEnum pairs an integer with strings and compares by text. Against a
 * string it matches when any of its strings is equal, while against another StringEnum only the
 * first strings are compared.
 */
using System;

namespace SNMPAgent.Configuration
{
    /// <summary>
    ///    public enum StatusEnum
    ///{
    ///     [StringEnumAttribute("ok", "done")] OK,
    ///     [StringEnumAttribute("problem")]  PROBLEM,
    ///     [StringEnumAttribute("blocked")]  BLOCKED
    ///};
    ///
    /// NOTE:
    /// before comparison in the code, you have to use stringEnumVar.StringValue
    /// for example:
    /// if(enumValue.StringValue == 'ok') {...}
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    class StringEnumAttribute : Attribute
    {
        private readonly string[] _values = new string[] { "" };

        public StringEnumAttribute(string value)
        {
            this._values = new string[] { value };
        }

        /// <summary>
        /// With no arguments this stores an empty array, and Value then returns an empty string; a
        /// single string picks the constructor above.
        /// </summary>
        public StringEnumAttribute(params string[] values)
        {
            this._values = values;
        }

        public string Value
        {
            get
            {
                return _values.Length > 0 ? _values[0] : "";
            }
        }

        public string[] Values
        {
            get
            {
                return this._values;
            }
        }
    }

    public class StringEnum
    {
        private readonly int intValue = 0;
        private readonly string[] _values = new string[] { "" };

        public StringEnum(int intValue, string value)
        {
            this._values = new string[] { value };
            this.intValue = intValue;
        }

        public StringEnum(int intValue, params string[] values)
        {
            this._values = values;
            this.intValue = intValue;
        }

        public string StringValue
        {
            get
            {
                return _values.Length > 0 ? _values[0] : "";
            }
        }

        public int IntValue
        {
            get
            {
                return intValue;
            }
        }

        public string[] StringValues
        {
            get
            {
                return this._values;
            }
        }

        /// <summary>
        /// Compares only the first strings, so {"ok","done"} and {"ok"} are equal, while
        /// {"done","ok"} differs from both.
        /// </summary>
        public static bool operator !=(StringEnum val1, StringEnum val2)
        {
            return val1.StringValue != val2.StringValue;
        }

        /// <summary>
        /// True only when val2 equals none of the strings: for {"ok","done"}, != "done" is false.
        /// </summary>
        public static bool operator !=(StringEnum val1, string val2)
        {
            foreach (string s in val1.StringValues)
            {
                if (s == val2)
                    return false;
            }

            return true;
        }

        public static bool operator ==(StringEnum val1, StringEnum val2)
        {
            return val1.StringValue == val2.StringValue;
        }

        /// <summary>
        /// True when val2 equals any of the strings: for {"ok","done"}, == "done" is true and ==
        /// "fail" is false.
        /// </summary>
        public static bool operator ==(StringEnum val1, string val2)
        {
            bool retval = false;
            foreach (string s in val1.StringValues)
            {
                if (s == val2)
                    return true;
            }
            return retval;
        }
    }
}
