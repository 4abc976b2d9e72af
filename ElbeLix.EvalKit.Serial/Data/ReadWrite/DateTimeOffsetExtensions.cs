/*
 * Reads and writes a seven-byte timestamp whose fields pass through BcdNumber: year since 2000,
 * weekday, month, day, hour, minute, second. Reading skips the weekday and applies the time zone's
 * UTC offset for that date; writing ignores the value's offset and uses its own clock fields.
 */
using System.Buffers.Binary;
using ElbeLix.EvalKit.Serial.Utils;
using LanriRen.Serial.Exceptions;
using LanriRen.Serial.Messaging;

namespace ElbeLix.EvalKit.Serial.Data.ReadWrite;

internal static class DateTimeOffsetExtensions
{
    public static DateTimeOffset ReadDateTime(this ISerialReader reader, TimeZoneInfo timeZone, out bool wasCorrupted)
    {
        wasCorrupted = false;
        Span<byte> bytes = stackalloc byte[7];
        reader.ReadBytes(bytes);
        try
        {
            var year = BcdNumber.ConvertFromBcd(bytes[0]) + 2000;
            var month = BcdNumber.ConvertFromBcd(bytes[2]);
            var day = BcdNumber.ConvertFromBcd(bytes[3]);
            var hour = BcdNumber.ConvertFromBcd(bytes[4]);
            var minute = BcdNumber.ConvertFromBcd(bytes[5]);
            var second = BcdNumber.ConvertFromBcd(bytes[6]);
            // A zero year, month or day sets wasCorrupted and becomes 1 so DateTime accepts it;
            // e.g. month 0, day 15 gives January 15.
            if (year == 0 || month == 0 || day == 0)
            {
                wasCorrupted = true;
                if (year == 0)
                {
                    year = 1;
                }

                if (month == 0)
                {
                    month = 1;
                }

                if (day == 0)
                {
                    day = 1;
                }
            }

            var date = new DateTime(year, month, day, hour, minute, second);
            return new DateTimeOffset(date, timeZone.GetUtcOffset(date));
        }
        catch (Exception e)
        {
            throw new InvalidSerialResponseException("Invalid date time data", e);
        }
    }

    public static void Write(this ISerialWriter writer, DateTimeOffset value, DayOfWeek firstDayOfWeek)
    {
        if (value.Year < 2000)
        {
            throw new ArgumentException("Timestamps older than year 2000 are not suppoorted");
        }

        Span<byte> bytes = stackalloc byte[7];
        // Numbers the weekday 1 to 7 from firstDayOfWeek; e.g. Sunday (0) with Monday (1) first
        // gives (0 - 1 + 7) % 7 + 1 = 7.
        var dayOfWeek = ((int)value.DayOfWeek - (int)firstDayOfWeek + 7) % 7 + 1;
        bytes[0] = BcdNumber.ConvertToBcd((byte)(value.Year - 2000));
        bytes[1] = BcdNumber.ConvertToBcd((byte)dayOfWeek);
        bytes[2] = BcdNumber.ConvertToBcd((byte)value.Month);
        bytes[3] = BcdNumber.ConvertToBcd((byte)value.Day);
        bytes[4] = BcdNumber.ConvertToBcd((byte)value.Hour);
        bytes[5] = BcdNumber.ConvertToBcd((byte)value.Minute);
        bytes[6] = BcdNumber.ConvertToBcd((byte)value.Second);
        writer.WriteBytes(bytes);
    }
}
