/*
 * Holds date kinds, date units and plus/minus choices. Each member carries a short DataType code
 * and a Description display text. The DataType codes are distinct within each enum, but the
 * Description texts are not: Now and TimeOfDay both show "Now", so only the code identifies a
 * member by text.
 */
using lorledex.entities.Attributes;
using System;
using System.ComponentModel;

namespace lorledex.entities.Enums
{
    /// <summary>
    /// Date and time kinds; their codes are lowercase with underscores, unlike the member names.
    /// </summary>
    public enum DateType
    {
        [DataType("time")]
        [Description("Time")]
        Time,

        [DataType("datetime")]
        [Description("Date/Time")]
        DateTime,

        [DataType("date")]
        [Description("Date")]
        Date,

        [DataType("now")]
        [Description("Now")]
        Now,

        [DataType("today")]
        [Description("Today")]
        Today,

        [DataType("time_of_day")]
        [Description("Now")]
        TimeOfDay,

        [DataType("date_plus_minus")]
        [Description("Date +/-")]
        DatePlusOrMinus,

        [DataType("today_plus_minus")]
        [Description("Today +/-")]
        TodayPlusOrMinus,

        [DataType("tomorrow_minus")]
        [Description("Tomorrow -")]
        TomorrowMinus
    }

    /// <summary>
    /// Units of time; the seven plain units have short codes, and the four calendar units add
    /// "_cal" to the day, week, month and year codes.
    /// </summary>
    public enum DateUnitType
    {
        [DataType("s")]
        [Description("Seconds")]
        Seconds,

        [DataType("min")]
        [Description("Minutes")]
        Minutes,

        [DataType("h")]
        [Description("Hours")]
        Hours,

        [DataType("d")]
        [Description("Days")]
        Days,

        [DataType("w")]
        [Description("Weeks")]
        Weeks,

        [DataType("mon")]
        [Description("Months")]
        Months,

        [DataType("y")]
        [Description("Years")]
        Years,

        [DataType("d_cal")]
        [Description("Calendar Day")]
        CalendarDay,

        [DataType("w_cal")]
        [Description("Calendar Week")]
        CalendarWeek,

        [DataType("mon_cal")]
        [Description("Calendar Month")]
        CalendarMonth,

        [DataType("y_cal")]
        [Description("Calendar Year")]
        CalendarYear
    }

    /// <summary>
    /// Two choices, coded "plus" and "minus".
    /// </summary>
    public enum DateCalculationType
    {
        [DataType("plus")]
        [Description("Plus")]
        Plus,

        [DataType("minus")]
        [Description("Minus")]
        Minus
    }
}
