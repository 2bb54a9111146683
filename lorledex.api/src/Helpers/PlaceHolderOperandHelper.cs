/*
 * Converts between date placeholder enums and the string values held in their DataTypeAttribute,
 * fetches their descriptions, and renders a PlaceHolderOperand as readable text. ToString picks a
 * format by how many parameters the operand has: none gives the date type's description, one gives
 * a formatted date or the raw string, and two combine date type, unit and, for some date types, a
 * signed offset. Every enum lookup goes through EnumHelper, matching attribute values and reading
 * descriptions.
 */
using lorledex.api.Entities;
using lorledex.entities.Attributes;
using lorledex.entities.Enums;
using lorledex.helper;
using System;
using System.Linq;

namespace lorledex.api.Helpers
{
    public static class PlaceHolderOperandHelper
    {
        #region Public Methods

        /// <summary>
        /// Inverse of GetDateTypeValue: finds the DateType whose DataTypeAttribute carries this
        /// string, which is how an operand's Name is read.
        /// </summary>
        public static DateType GetDateType(string value)
        {
            return EnumHelper.GetEnumFromAttributeValue<DateType, DataTypeAttribute>(value);
        }

        /// <summary>
        /// Chains the string lookup into the enum overload below, so a stored value can be shown
        /// directly as its description.
        /// </summary>
        public static string GetDateTypeDescription(string value)
        {
            return GetDateTypeDescription(GetDateType(value));
        }

        public static string GetDateTypeDescription(lorledex.entities.Enums.DateType dateType)
        {
            return EnumHelper.GetDescription(dateType, typeof(lorledex.entities.Enums.DateType));
        }

        /// <summary>
        /// Gives the string stored in the member's DataTypeAttribute, the form that GetDateType
        /// reads back.
        /// </summary>
        public static string GetDateTypeValue(lorledex.entities.Enums.DateType dateType)
        {
            return EnumHelper.GetAttributeValue<DataTypeAttribute, string>(dateType);
        }

        /// <summary>
        /// True only for the three date types that carry a signed offset; ToString uses this to
        /// decide whether the second parameter is a calculation. A null argument gives false.
        /// </summary>
        public static bool HasCalculation(DateType? selectedDateType)
        {
            return selectedDateType == DateType.DatePlusOrMinus || 
                selectedDateType == DateType.TodayPlusOrMinus || 
                selectedDateType == DateType.TomorrowMinus;
        }

        /// <summary>
        /// Same attribute-value lookup as GetDateType, applied to unit types; ToString feeds it the
        /// first of two parameters.
        /// </summary>
        public static DateUnitType GetDateUnitType(string value)
        {
            return EnumHelper.GetEnumFromAttributeValue<DateUnitType, DataTypeAttribute>(value);
        }

        public static string GetDateUnitTypeDescription(string value)
        {
            return GetDateUnitTypeDescription(GetDateUnitType(value));
        }

        public static string GetDateUnitTypeDescription(lorledex.entities.Enums.DateUnitType dateUnitType)
        {
            return EnumHelper.GetDescription(dateUnitType, typeof(lorledex.entities.Enums.DateUnitType));
        }

        public static string GetDateUnitTypeValue(lorledex.entities.Enums.DateUnitType dateUnitType)
        {
            return EnumHelper.GetAttributeValue<DataTypeAttribute, string>(dateUnitType);
        }

        /// <summary>
        /// Calendar units name a whole period, so ToString shows them without an offset; a null
        /// argument gives false.
        /// </summary>
        public static bool IsCalendarDateUnit(DateUnitType? dateUnitType)
        {
            return dateUnitType == DateUnitType.CalendarDay
                || dateUnitType == DateUnitType.CalendarMonth
                || dateUnitType == DateUnitType.CalendarWeek
                || dateUnitType == DateUnitType.CalendarYear;
        }
        #endregion

        #region Quick Filter
        /// <summary>
        /// Splits a signed value into its magnitude and a direction, and zero counts as positive.
        /// For example, -3 gives (3, Minus) and 5 gives (5, Plus). A null value
        /// converts to 0, and a non-numeric string throws.
        /// </summary>
        public static Tuple<int, DateCalculationType> GetDateCalculationType(object value)
        {
            // Convert rounds a boxed floating value to the nearest even integer, so 2.5 gives 2
            // and -2.5 gives -2.
            var intValue = Convert.ToInt32(value);
            if (intValue >= 0)
            {
                return new Tuple<int, DateCalculationType>(Math.Abs(intValue), DateCalculationType.Plus);

            }
            return new Tuple<int, DateCalculationType>(Math.Abs(intValue), DateCalculationType.Minus);
        }

        public static string GetDateCalculationTypeDescription(lorledex.entities.Enums.DateCalculationType dateCalculationType)
        {
            return EnumHelper.GetDescription(dateCalculationType, typeof(lorledex.entities.Enums.DateCalculationType));
        }

        /// <summary>
        /// Builds display text from the operand's Name, read as a DateType value, and its
        /// Parameters; three or more parameters leave the result empty.
        /// </summary>
        public static string ToString(PlaceHolderOperand operand)
        {
            var result = string.Empty;

            // A null Parameters collection counts as no parameters, giving the plain date
            // description.
            int paramsCount = operand.Parameters != null ? operand.Parameters.Count() : 0;
            DateType dateType = PlaceHolderOperandHelper.GetDateType(operand.Name);

            if (paramsCount == 0)
            {
                result = PlaceHolderOperandHelper.GetDateTypeDescription(dateType);
            }
            else if (paramsCount == 1)
            {
                // Only a boxed DateTime is formatted; any other object goes through "as string",
                // so a non-string value gives null.
                if (operand.Parameters[0] is DateTime)
                {
                    var dateValue = Convert.ToDateTime(operand.Parameters[0]);
                    // Date types other than DateTime and Date leave the result empty in this
                    // branch.
                    switch (dateType)
                    {
                        case DateType.DateTime:
                            // Both formats follow the current culture: the general date and time
                            // here, the short date pattern below.
                            result = dateValue.ToString();
                            break;
                        case DateType.Date:
                            result = dateValue.ToShortDateString();
                            break;
                    }
                }
                else
                {
                    result = operand.Parameters[0] as string;
                }
            }
            else if (paramsCount == 2)
            {
                var dateSymbol = PlaceHolderOperandHelper.GetDateTypeDescription(dateType);
                // The first of two parameters must be a string unit value; the cast throws on any
                // other object type.
                var dateUnitType = PlaceHolderOperandHelper.GetDateUnitType((string)operand.Parameters[0]);
                var dateUnitSymbol = PlaceHolderOperandHelper.GetDateUnitTypeDescription(dateUnitType);

                // the first param is a unit type which dictates whether any calculations would be present
                if (PlaceHolderOperandHelper.HasCalculation(dateType))
                {
                    // For example, a date type with a calculation and a calendar unit gives text
                    // of the form "<date> (<unit>)", and the second parameter is ignored.
                    if (PlaceHolderOperandHelper.IsCalendarDateUnit(dateUnitType))
                    {
                        // we don't need to add a calculation when the unit type is calendar
                        result = string.Format("{0} ({1})", dateSymbol, dateUnitSymbol);
                    }
                    else
                    {
                        // the second param is the calculation, positive or negative number
                        (int count, DateCalculationType dateCalculationType) = PlaceHolderOperandHelper.GetDateCalculationType(operand.Parameters[1]);
                        // For example, parameters of a day unit and -3 yield 3 and Minus, giving
                        // "<date> <minus> 3 <unit>".
                        var calculationSymbol = PlaceHolderOperandHelper.GetDateCalculationTypeDescription(dateCalculationType);
                        result = string.Format("{0} {1} {2} {3}", dateSymbol, calculationSymbol, count, dateUnitSymbol);
                    }
                }
                else
                {
                    // Date types without a calculation ignore the second parameter and show only
                    // date and unit.
                    result = string.Format("{0} {1}", dateSymbol, dateUnitSymbol);
                }
            }

            return result;
        }
        #endregion
    }
}
