/*
 * Converts between DateTime values and millisecond or tick counts measured from 1970-01-01, and
 * builds date strings, midnight values and time-left figures. Two kinds of epoch are mixed.
 * GetTimeStamp, GetUtcTimeStamp and GetUtcTime compare Begin directly with UTC times, while
 * ConvertDateTimeToInt and ConvertLongToDateTime first shift Begin into the local time zone, so
 * they pair with local DateTime values. Most other helpers route through those two. timeformat
 * writes zeros for the time part instead of taking it from the value.
 */
using System;

namespace ALRALOR
{
    class TimeUtils
    {

        public TimeUtils()
        {

        }

        /// <summary>
        /// Begin is built without a DateTimeKind. The UTC methods subtract it from UtcNow as it is,
        /// and the local methods pass it through ToLocalTime first.
        /// </summary>
        public static DateTime Begin = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        private static string timeformat = "yyyy-MM-dd 00:00:00";


        #region 时间算法
        /// <summary>
        /// For example, 5 seconds gives 5000.
        /// </summary>
        public static long GetMillisecond(int second)
        {
            return (long)(TimeSpan.FromSeconds((double)second).TotalMilliseconds);
        }


        /// <summary>
        /// 获取TimeStamp (毫秒)
        /// </summary>
        /// <returns></returns>
        public static long GetTimeStamp()
        {
            // Milliseconds since the epoch in UTC. Convert.ToInt64 rounds the fractional
            // milliseconds to the nearest whole value.
            return Convert.ToInt64((DateTime.UtcNow - TimeUtils.Begin).TotalMilliseconds);
        }

        /// <summary>
        /// 获取TimeStamp
        /// </summary>
        /// <returns></returns>
        public static String GetTimeStamp(DateTime time)
        {
            return TimeUtils.ConvertDateTimeToInt(time).ToString();
        }

        /// <summary>
        /// 获取全球格林威治时间的TimeStamp（Ticks）
        /// </summary>
        /// <returns></returns>
        public static long GetUtcTimeStamp()
        {
            return GetUtcTimeStamp(DateTime.UtcNow);
        }

        /// <summary>
        /// Counts 100-nanosecond ticks (1 second = 10,000,000), so these values cannot be compared
        /// with the millisecond stamps from GetTimeStamp.
        /// </summary>
        public static long GetUtcTimeStamp(DateTime dateTime)
        {
            return (dateTime - Begin).Ticks;
        }

        public static DateTime GetUtcTime(long timeStamp)
        {
            return Begin.AddTicks(timeStamp);
        }

        /// <summary>
        /// Gets the time span.
        /// </summary>
        /// <returns>The time span.</returns>
        /// <param name="timeStamp">Time stamp.</param>
        public static TimeSpan GetTimeSpan(long timeStamp)
        {
            // The result is negative when the stamp is already in the past.
            var dateTime = Begin.AddTicks(timeStamp);
            return dateTime - DateTime.UtcNow;
        }

        /// <summary>
        /// 将c# DateTime时间格式转换为Unix时间戳格式
        /// </summary>
        /// <param name="time"> 时间</param>
        /// <returns>long</returns>
        public static long ConvertDateTimeToInt(System.DateTime time)
        {
            // Begin is shifted into the local zone, so subtracting it from a local time gives
            // milliseconds since the epoch. Dividing by TicksPerMillisecond (10,000) truncates the
            // remainder.
            System.DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(TimeUtils.Begin);
            long t = (time.Ticks - startTime.Ticks) / TimeSpan.TicksPerMillisecond;   //除10000调整为13位
            return t;
        }

        /// <summary>
        /// 将时间字符串转化为DateTime类型
        /// </summary>
        public static DateTime ConvertStringToDateTime(string timeStamp)
        {
            // long.Parse throws on text that is not a whole number.
            return ConvertLongToDateTime(long.Parse(timeStamp));
        }

        public static DateTime ConvertLongToDateTime(long timeStamp)
        {
            DateTime dtStart = TimeZone.CurrentTimeZone.ToLocalTime(TimeUtils.Begin);
            long lTime = timeStamp * TimeSpan.TicksPerMillisecond;
            TimeSpan toNow = new TimeSpan(lTime);
            return dtStart.Add(toNow);
        }

        //是否是今日时间
        public static long IsToday(long timestamp)
        {
            // Stamps of zero or less skip the date check and return their signed distance from
            // now, which is negative.
            if (timestamp <= 0)
            {
              return timestamp -  GetTimeStamp();
            }

            DateTime time = ConvertLongToDateTime(timestamp);
            return IsToday(time);
        }

        //是否是今日时间
        public static long IsToday(DateTime time)
        {
            DateTime today = DateTime.Today;

            if (today.Year == time.Year && today.Month == time.Month && today.Day == time.Day)
            {
                return 0;
            }
            // Returns 0 for today; otherwise the signed milliseconds from today's local midnight.
            // For example, yesterday at 18:00 gives -21,600,000.
            return  ( time.Ticks - today.Ticks) / TimeSpan.TicksPerMillisecond;

        }

        //获取下一天的时间
        public static DateTime GetNextDay(long timestamp)
        {
            return TimeUtils.ConvertLongToDateTime(timestamp).AddDays(1);
        }

        //获取下一天的时间
        public static DateTime GetNextDay(DateTime time)
        {
            return time.AddDays(1);
        }

        public static DateTime GetNextDay()
        {
            return DateTime.Now.AddDays(1);
        }


        //获取下一天 0点钟的时间
        public static string GetNextDayDawnTime(long timestamp)
        {
            // The time is dropped with .Date before formatting, so only the next day's date
            // appears.
            return GetNextDay(timestamp).Date.ToString(timeformat);
        }

        //获取下一天的时间
        public static string GetNextDayDawnTime(DateTime time)
        {
            DateTime nextDay= GetNextDay(time);
            return GetFormatTime( nextDay);
        }

        //获取下一天的时间
        public static string GetNextDayDawnTime()
        {
            DateTime nextDay = DateTime.Now.AddDays(1);
            return GetFormatTime(nextDay);
        }


        //获取下一天凌晨的时间
        public static long GetNextDayDawnTimeLong()
        {
            DateTime nextDay = DateTime.Now.AddDays(1);
            return GetDawnTimeLong(nextDay);
        }

        //获取格式化时间
        public static string GetFormatTime(long timestamp)
        {
            DateTime date = ConvertLongToDateTime(timestamp);
            return GetFormatTime(date);
        }

        //获取格式化时间
        public static string GetFormatTime(DateTime time)
        {
            return time.Date.ToString(timeformat);
        }

        //获取格式化时间
        public static string GetFormatTime()
        {
            return DateTime.Now.Date.ToString(timeformat);
        }


        // 获取凌晨时间
        public static long GetDawnTimeLong(long timestamp)
        {
            DateTime date = ConvertLongToDateTime(timestamp);
            return GetDawnTimeLong(date);
        }

        //获取凌晨时间
        public static long GetDawnTimeLong(DateTime time)
        {
            // The clock part is reset to midnight of the same calendar day before the value is
            // turned into local-based milliseconds.
            DateTime midnight = new DateTime(time.Year, time.Month, time.Day, 0, 0, 0, 0);
            return ConvertDateTimeToInt(midnight);
        }

        //获取凌晨时间
        public static long GetDawnTimeLong()
        {
            DateTime time = DateTime.Now;

            DateTime midnight = new DateTime(time.Year, time.Month, time.Day, 0, 0, 0,0);
            return ConvertDateTimeToInt(midnight);
        }


        //获取 剩余的时间
        public static long GetTimeLeft(long timestamp)
        {
            // Remaining milliseconds; the result turns negative once the stamp has passed.
            return timestamp - TimeUtils.GetTimeStamp();
        }

        //获取 剩余的时间
        public static long GetTimeLeft(DateTime time)
        {
            long timestamp = TimeUtils.ConvertDateTimeToInt(time);
            return timestamp - TimeUtils.GetTimeStamp();
        }

        #endregion

    }

}
