/*
 * Seven period kinds; with no values assigned they number 0 (Date) to 6 (Last).
 */
namespace Evrivik.Classes
{
    public enum DateTimePeriod
    {
        Date,
        Day,
        Week,
        Month,
        Year,
        All,
        Last
    }
}
