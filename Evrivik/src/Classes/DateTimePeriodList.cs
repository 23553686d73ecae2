/*
 * Supplies three shared lists that pair date/time period values with display captions, for use as
 * selection choices. Each list holds the same five periods in the same order: date, day, week,
 * month, year. AllList adds All as a sixth entry and LastList adds Last. Each list is built on the
 * first read of its property, and the same instance is returned afterwards. Captions are therefore
 * read from Strings only once, and any change a caller makes to a returned list is seen by every
 * later caller.
 */
using System.Collections.Generic;

namespace Evrivik.Classes
{
    /// <summary>
    /// Container for structure with enumeration of date / time / datetime periods
    /// </summary>
    public static class DateTimePeriodList
    {
        #region BasicList (dateFrom, day, weekFrom, month, year)
        /// <summary>
        /// List of Pair items returned by the three properties; it adds no members of its own.
        /// </summary>
        public class List : List<Pair> { }

        /// <summary>
        /// Cache for BasicList; null until the first read of the property.
        /// </summary>
        private static List basicList = null;

        /// <summary>
        /// Basic list - record, day, week, month, year
        /// </summary>
        public static List BasicList
        {
            get
            {
                // Built only on the first read; later reads skip this block and return the cached
                // instance.
                if (basicList == null)
                {
                    basicList = new List();
                    basicList.Add(new Pair(DateTimePeriod.Date, Evrivik.Classes.Strings.DateFrom));
                    basicList.Add(new Pair(DateTimePeriod.Day, Evrivik.Classes.Strings.Day));
                    basicList.Add(new Pair(DateTimePeriod.Week, Evrivik.Classes.Strings.WeekFrom));
                    basicList.Add(new Pair(DateTimePeriod.Month, Evrivik.Classes.Strings.Month));
                    basicList.Add(new Pair(DateTimePeriod.Year, Evrivik.Classes.Strings.Year));
                }
                return basicList;
            }
        }
        #endregion

        /// <summary>
        /// Pairs a period value with the caption shown for it; both are set only by the constructor
        /// and cannot be changed afterwards.
        /// </summary>
        public class Pair
        {
            private DateTimePeriod value;
            private string caption;

            public Pair(DateTimePeriod value, string caption)
            {
                this.value = value;
                this.caption = caption;
            }

            public DateTimePeriod Value
            {
                get { return this.value; }
            }

            public string Caption
            {
                get { return this.caption; }
            }
        }

        #region AllList (dateFrom, day, weekFrom, month, year, all)
        /// <summary>
        /// Cache for AllList, filled on the first read of the property.
        /// </summary>
        private static List allList = null;
        /// <summary>
        /// Basic list - record, day, week, month, year, all
        /// </summary>
        public static List AllList
        {
            get
            {
                if (allList == null)
                {
                    allList = new List();
                    allList.Add(new Pair(DateTimePeriod.Date, Evrivik.Classes.Strings.DateFrom));
                    allList.Add(new Pair(DateTimePeriod.Day, Evrivik.Classes.Strings.Day));
                    allList.Add(new Pair(DateTimePeriod.Week, Evrivik.Classes.Strings.WeekFrom));
                    allList.Add(new Pair(DateTimePeriod.Month, Evrivik.Classes.Strings.Month));
                    allList.Add(new Pair(DateTimePeriod.Year, Evrivik.Classes.Strings.Year));
                    // The only entry that differs from BasicList: All is appended last, at index
                    // 5.
                    allList.Add(new Pair(DateTimePeriod.All, Evrivik.Classes.Strings.All));
                }
                return allList;
            }
        }
        #endregion

        /// <summary>
        /// Cache for LastList, filled on the first read; like the other caches it is static and
        /// shared by all callers.
        /// </summary>
        private static List lastList;
        /// <summary>
        /// Basic list - record, day, week, month, year, last
        /// </summary>
        public static List LastList
        {
            get
            {
                if (lastList == null)
                {
                    lastList = new List();
                    lastList.Add(new Pair(DateTimePeriod.Date, Evrivik.Classes.Strings.DateFrom));
                    lastList.Add(new Pair(DateTimePeriod.Day, Evrivik.Classes.Strings.Day));
                    lastList.Add(new Pair(DateTimePeriod.Week, Evrivik.Classes.Strings.WeekFrom));
                    lastList.Add(new Pair(DateTimePeriod.Month, Evrivik.Classes.Strings.Month));
                    lastList.Add(new Pair(DateTimePeriod.Year, Evrivik.Classes.Strings.Year));
                    // Last takes the final slot, index 5, where AllList has All.
                    lastList.Add(new Pair(DateTimePeriod.Last, Evrivik.Classes.Strings.Last));
                }
                return lastList;
            }
        }

    }
}
