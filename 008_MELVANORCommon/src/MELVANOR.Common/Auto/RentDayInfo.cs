/*
 * Plain data holders: an empty ImportAutoDto, and RentDayInfo, which ties a date and title to four
 * RentPartDayInfo slots.
 */
using System;
using XL.Base.Auto;

namespace MELVANOR.Common.Auto
{
    public class ImportAutoDto
    {
    }

    public class RentDayInfo
    {
        public RentDayInfo()
        {
        }

        /// <summary>
        /// Fills every property in one call; the parameterless constructor leaves them at defaults
        /// for callers that set them one by one.
        /// </summary>
        public RentDayInfo(DateTime date, string title, 
            RentPartDayInfo part1
            , RentPartDayInfo part2
            , RentPartDayInfo part3
            , RentPartDayInfo part4)
        {
            Date = date;
            Title = title;
            Part1 = part1;
            Part2 = part2;
            Part3 = part3;
            Part4 = part4;
        }

        public DateTime Date { get; set; }
        public string Title { get; set; }
        public RentPartDayInfo Part1 { get; set; }
        public RentPartDayInfo Part2 { get; set; }
        public RentPartDayInfo Part3 { get; set; }        
        public RentPartDayInfo Part4 { get; set; }
    }
}
