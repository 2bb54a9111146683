/*
 * Builds English plurals by appending "s" when count is not 1. For example, Pluralise("file", 3)
 * gives "3 files", and a count of 0 also takes the plural.
 */
using lorledex.entities;
using lorledex.entities.Attributes;
using lorledex.entities.Enums;

namespace lorledex.helper
{
    public static class UIHelper
    {
        public static string PluraliseWithoutCount(string str, int count)
        {
            if (count == 1)
            {
                return str;
            }

            return str + "s";
        }

        public static string Pluralise(string str, int count)
        {
            string txt = string.Format("{0} {1}", count, str);

            if (count == 1)
            {
                return txt;
            }

            return txt + "s";
        }
    }
}
