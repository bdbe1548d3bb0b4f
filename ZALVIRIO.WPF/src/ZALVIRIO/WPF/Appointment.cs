/*
 * Holds one calendar appointment's times and text, and derives two display strings from Start: a
 * 12-hour clock time and a relative day label measured against the current clock.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace ZALVIRIO.WPF {
    public class Appointment {

        #region Properties

        public DateTime Start { get; set; }
        public DateTime Finish { get; set; }

        public string Subject { get; set; }
        public string Location { get; set; }
        public string Organizer { get; set; }

        /// <summary>
        /// Hours 12 to 23 get PM, and hour % 12 turns both 0 and 12 into 12, so 0:05 gives "12:05
        /// AM" and 13:07 gives "1:07 PM"; minutes below 10 are zero-padded.
        /// </summary>
        public string StartHourMinute {
            get {
                bool isAfterNoon = false;
                if (this.Start.Hour > 11) isAfterNoon = true;
                string af = "AM";
                if (isAfterNoon) af = "PM";
                string minute = this.Start.Minute.ToString();

                if (this.Start.Minute == 0) minute = "00";
                else if (this.Start.Minute > 0 && this.Start.Minute < 10) minute = "0" + minute;

                int hour = this.Start.Hour % 12;
                if (hour == 0) hour = 12;
                return hour.ToString() + ":" + minute + " " + af;
            }
        }

        /// <summary>
        /// The day count is the elapsed time truncated toward zero, so a start 30 hours ahead gives
        /// -1 ("Tomorrow") while one 10 hours ahead gives 0 ("Today"); past dates 31 or more days
        /// old give null.
        /// </summary>
        private string GetPrettyDate(DateTime d) {
            var interval = DateTime.Now.Subtract(d);
            var day = (int)interval.TotalDays;
            var sec = (int)interval.TotalSeconds;

            if (day < 0) {
                if (day == -1)
                    return "Tomorrow";
                else if (day > -7)
                    return "Next Week";
                else if (day > -31)
                    return "Next Month";
                else
                    return "Next Year";

            } else {
                if (day == 0)
                    return "Today";
                else if (day == 1)
                    return "Yesterday";
                else if (day < 7)
                    return "Last Week";
                else if (day < 31)
                    return "Last Month";
                else
                    return null;
            }
        }

        /// <summary>
        /// Recomputed on each read, so the label changes as the clock advances.
        /// </summary>
        public string Day {
            get {
                return GetPrettyDate(this.Start);
            }
        }

        #endregion Properties
    }
}
