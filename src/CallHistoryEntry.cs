/*
 * Describes one call record. Id, Direction, Status, PhoneNumber, DisplayName and Timestamp are
 * serialized. The JsonIgnore properties build Spanish display text and a status colour from those
 * fields each time they are read. The brushes are built once, frozen, and shared by every entry.
 */
using System;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace Softphone
{
    public class CallHistoryEntry
    {
        /// <summary>
        /// Built once through CreateBrush and frozen, so all entries share the same read-only
        /// instances.
        /// </summary>
        private static readonly Brush GreenBrush = CreateBrush("#4CAF50");
        private static readonly Brush BlueBrush = CreateBrush("#1976D2");
        private static readonly Brush GrayBrush = CreateBrush("#78909C");
        private static readonly Brush RedBrush = CreateBrush("#EF5350");
        private static readonly Brush OrangeBrush = CreateBrush("#FF9800");

        /// <summary>
        /// A new entry gets a fresh Id. Deserialization overwrites it with the stored Id, which
        /// lets CallHistoryStore.Update find the entry again after a reload.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public CallDirection Direction { get; set; }
        public CallHistoryStatus Status { get; set; }
        public string PhoneNumber { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>
        /// Example: DisplayName "Reception" and PhoneNumber "100" give "Reception (100)". A null or
        /// blank name gives just "100".
        /// </summary>
        [JsonIgnore]
        public string DisplayNumber => string.IsNullOrWhiteSpace(DisplayName)
            ? PhoneNumber
            : $"{DisplayName} ({PhoneNumber})";

        [JsonIgnore]
        public string DirectionLabel => Direction == CallDirection.Inbound ? "Entrante" : "Saliente";

        /// <summary>
        /// Any enum value not listed falls back to its name.
        /// </summary>
        [JsonIgnore]
        public string StatusLabel => Status switch
        {
            CallHistoryStatus.Dialing => "Marcando",
            CallHistoryStatus.Ringing => "Timbrando",
            CallHistoryStatus.Answered => "En llamada",
            CallHistoryStatus.Completed => "Finalizada",
            CallHistoryStatus.Cancelled => "Cancelada",
            CallHistoryStatus.Missed => "Perdida",
            CallHistoryStatus.Rejected => "Rechazada",
            CallHistoryStatus.Failed => "Fallida",
            _ => Status.ToString()
        };

        /// <summary>
        /// Depends on the current clock, so the text changes over time. Example: 90 seconds ago
        /// gives "1 min" because minutes are truncated, 3 hours ago gives the clock time, and 3
        /// days ago adds the weekday. A week or more gives the full date. A future Timestamp makes
        /// elapsed negative, which is under one minute, so it shows "Ahora".
        /// </summary>
        [JsonIgnore]
        public string TimeLabel
        {
            get
            {
                var elapsed = DateTime.Now - Timestamp;
                if (elapsed.TotalMinutes < 1)
                {
                    return "Ahora";
                }
                if (elapsed.TotalHours < 1)
                {
                    return $"{(int)elapsed.TotalMinutes} min";
                }
                if (elapsed.TotalDays < 1)
                {
                    return Timestamp.ToString("HH:mm");
                }
                if (elapsed.TotalDays < 7)
                {
                    return Timestamp.ToString("ddd HH:mm");
                }
                return Timestamp.ToString("dd/MM/yy HH:mm");
            }
        }

        /// <summary>
        /// The default arm gives gray to any status not listed.
        /// </summary>
        [JsonIgnore]
        public Brush StatusBrush => Status switch
        {
            CallHistoryStatus.Answered or CallHistoryStatus.Completed => GreenBrush,
            CallHistoryStatus.Dialing or CallHistoryStatus.Ringing => BlueBrush,
            CallHistoryStatus.Cancelled => GrayBrush,
            CallHistoryStatus.Missed or CallHistoryStatus.Failed => RedBrush,
            CallHistoryStatus.Rejected => OrangeBrush,
            _ => GrayBrush
        };

        /// <summary>
        /// ConvertFromString throws on text it cannot parse as a colour; Freeze makes the brush
        /// immutable.
        /// </summary>
        private static SolidColorBrush CreateBrush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
