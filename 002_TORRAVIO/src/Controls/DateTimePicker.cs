using System;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO.Controls
{
    public enum DateTimePickerFormat { Short, Long, Time, Custom }

    /// <summary>
    /// Editor-compatible DateTimePicker: Format enum, CustomFormat, Value.Date / Value.TimeOfDay,
    /// MinDate, MaxDate, ShowUpDown, ShowCheckBox. Backed by WPF DatePicker.
    /// WPF DatePicker has no time-of-day part, so time is tracked separately;
    /// Value returns Date + TimeOfDay.
    /// </summary>
    public class DateTimePicker : DatePicker
    {
        static DateTimePicker()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DateTimePicker),
                new FrameworkPropertyMetadata(typeof(DatePicker)));
        }

        public DateTimePickerFormat Format { get; set; } = DateTimePickerFormat.Long;
        public DateTimePicker()
        {
            SetResourceReference(StyleProperty, typeof(DatePicker));
            // The control starts on today, and Value falls back to today if the date is later
            // cleared.
            SelectedDate = DateTime.Today;
            SelectedDateFormat = DatePickerFormat.Short; // day month year instead of invariant m/d/yy
        }

        /// <summary>
        /// The time-of-day starts as construction time and changes only through Value or Text,
        /// never through the calendar.
        /// </summary>
        private TimeSpan _time = DateTime.Now.TimeOfDay;
        private bool _suppress = false;

        public new event EventHandler ValueChanged;

        public string CustomFormat { get; set; }
        public bool ShowUpDown { get; set; }
        public bool ShowCheckBox { get; set; }

        public DateTime MinDate
        {
            get => DisplayDateStart ?? DateTime.MinValue;
            set => DisplayDateStart = value;
        }

        public DateTime MaxDate
        {
            get => DisplayDateEnd ?? DateTime.MaxValue;
            set => DisplayDateEnd = value;
        }

        /// <summary>
        /// Editor code reads/sets Value.Date and Value.TimeOfDay.
        /// Assigning Value always assigns both parts, even if only Date or TimeOfDay changes within.
        /// </summary>
        public DateTime Value
        {
            // The time part is reapplied to whatever date is selected, so a calendar pick keeps
            // the previous time.
            get => (SelectedDate ?? DateTime.Today).Date + _time;
            set
            {
                _time = value.TimeOfDay;
                // The date change is suppressed so the override below does not fire ValueChanged;
                // it is raised once below, even if the value did not change.
                _suppress = true;
                try { SelectedDate = value.Date; }
                finally { _suppress = false; }
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Rendered text of Value per Format/CustomFormat — lets screens and tests
        /// use Text the same way as ComboBox/TextBox.
        /// </summary>
        public string Text
        {
            get
            {
                var v = Value;
                return Format switch
                {
                    DateTimePickerFormat.Short => v.ToString("d", System.Globalization.CultureInfo.CurrentCulture),
                    DateTimePickerFormat.Time => v.ToString("T", System.Globalization.CultureInfo.CurrentCulture),
                    DateTimePickerFormat.Custom => v.ToString(string.IsNullOrEmpty(CustomFormat) ? "D" : CustomFormat,
                                                              System.Globalization.CultureInfo.CurrentCulture),
                    _ => v.ToString("D", System.Globalization.CultureInfo.CurrentCulture),
                };
            }
            set
            {
                // CustomFormat is tried first, then a culture-aware parse. Text that parses
                // neither way is ignored and leaves Value unchanged.
                if (Format == DateTimePickerFormat.Custom && !string.IsNullOrEmpty(CustomFormat)
                    && DateTime.TryParseExact(value, CustomFormat, System.Globalization.CultureInfo.CurrentCulture,
                        System.Globalization.DateTimeStyles.None, out var d))
                {
                    Value = d;
                }
                else if (DateTime.TryParse(value, System.Globalization.CultureInfo.CurrentCulture,
                        System.Globalization.DateTimeStyles.None, out var d2))
                {
                    Value = d2;
                }
            }
        }

        protected override void OnSelectedDateChanged(System.Windows.Controls.SelectionChangedEventArgs e)
        {
            base.OnSelectedDateChanged(e);
            // Calendar or typed date changes raise ValueChanged here, except those made by the
            // Value setter.
            if (!_suppress) ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
