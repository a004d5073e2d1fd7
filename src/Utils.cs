using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MauiRouteApp.Datatier.Maindefs;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;

namespace MauiRouteApp
{
    /// <summary>
    /// General helpers: unix-millisecond timestamps (UTC), logging, device checks, random test
    /// data and small reflection/parsing utilities.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Sentinel meaning "no timestamp" (same value as Constants.nullTimestamp).
        /// </summary>
        public const long TimestampPositiveInfinity = Constants.nullTimestamp;

        public enum LogLevel { Info, Warning, Error }

        public static long NowMilliseconds() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// An Unspecified DateTime is read as UTC, so wall-clock dates give the same timestamp on
        /// every device.
        /// </summary>
        public static long DateTimeToTimestamp(DateTime dateTime)
        {
            var utc = dateTime.Kind == DateTimeKind.Local
                ? dateTime.ToUniversalTime()
                : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Returns a UTC DateTime.
        /// </summary>
        public static DateTime TimestampToDateTime(long timestamp) =>
            DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime;

        /// <summary>
        /// Parses an ISO-style date string; a zone-less value is taken as UTC and the result is
        /// kept in UTC, so the calendar date is the one written. Throws on bad input.
        /// </summary>
        public static DateTime DateStringToDateTime(string dateString) =>
            DateTime.Parse(dateString, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

        /// <summary>
        /// (-3, -30) gives minus three and a half hours.
        /// </summary>
        public static long TimePartsToMilliseconds(long hours, long minutes = 0) =>
            (hours * 60 + minutes) * 60000;

        public static void Log(string message) => Log(LogLevel.Info, message);

        public static void Log(LogLevel level, string message) =>
            global::System.Console.WriteLine($"[{level}] {message}");

        public static bool IsLargeDevice() => DeviceInfo.Idiom == DeviceIdiom.Tablet;

        /// <summary>
        /// The ios value on iOS, fallback everywhere else.
        /// </summary>
        public static T OnPlatform<T>(T ios, T fallback) =>
            DeviceInfo.Platform == DevicePlatform.iOS ? ios : fallback;

        /// <summary>
        /// Calls make once per item.
        /// </summary>
        public static IEnumerable<T> Repeat<T>(int count, Func<T> make) =>
            Enumerable.Range(0, count).Select(_ => make());

        public static Task RunOnMainThread(Action action) => MainThread.InvokeOnMainThreadAsync(action);

        public static Task RunOnMainThread(Func<Task> action) => MainThread.InvokeOnMainThreadAsync(action);

        /// <summary>
        /// Deep copy by a JSON round-trip; only what serializes is copied.
        /// </summary>
        public static T Clone<T>(T source)
        {
            if (source == null) return default;
            var settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source, settings), settings);
        }

        /// <summary>
        /// Whether the field or property named memberName on obj's type carries attributeType.
        /// </summary>
        public static bool HasAttribute(object obj, string memberName, Type attributeType)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var type = obj.GetType();
            MemberInfo member = (MemberInfo)type.GetField(memberName, flags) ?? type.GetProperty(memberName, flags);
            return member != null && member.IsDefined(attributeType, true);
        }

        /// <summary>
        /// Reads the leading numeric part ("1.2.3 (45)" gives 1.2.3); missing or bad input gives
        /// 0.0.
        /// </summary>
        public static Version ParseVersion(string version)
        {
            var parts = new string((version ?? "").Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray())
                .Split('.', StringSplitOptions.RemoveEmptyEntries).Take(4).ToList();
            while (parts.Count < 2) parts.Add("0");
            return Version.TryParse(string.Join(".", parts), out var v) ? v : new Version(0, 0);
        }

        /// <summary>
        /// Scales size down to fit inside box keeping its aspect ratio; never scales up. Sides
        /// are whole numbers of at least 1.
        /// </summary>
        public static Size LetterBoxSize(Size size, Size box)
        {
            var scale = Math.Min(1, Math.Min(box.Width / size.Width, box.Height / size.Height));
            return new Size(Math.Max(1, Math.Round(size.Width * scale)), Math.Max(1, Math.Round(size.Height * scale)));
        }

        // Random test data (App.GenerateTestRoute).
        private static readonly string[] Things =
            { "Sofa", "Recliner", "Dresser", "Mattress", "Dining Table", "Bookcase", "Desk", "Armchair", "Nightstand", "Ottoman" };
        private static readonly string[] Streets = { "Main St", "Oak Ave", "Maple Dr", "Cedar Ln", "Elm St", "Park Blvd" };
        private static readonly string[] Cities = { "Springfield", "Riverton", "Fairview", "Greenville", "Madison" };
        private const string StringChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// min inclusive, max exclusive.
        /// </summary>
        public static long RandomLong(long min, long max) => Random.Shared.NextInt64(min, max);

        public static bool RandomBool() => Random.Shared.Next(2) == 0;

        public static string RandomString(uint length) =>
            new string(Enumerable.Range(0, (int)length).Select(_ => StringChars[Random.Shared.Next(StringChars.Length)]).ToArray());

        public static string RandomThing() => Things[Random.Shared.Next(Things.Length)];

        public static Color RandomColor() =>
            Color.FromRgb(Random.Shared.Next(256), Random.Shared.Next(256), Random.Shared.Next(256));

        public static Address RandomAddress()
        {
            var address = new Address
            {
                streetNumber = RandomLong(100, 10000).ToString(),
                route = Streets[Random.Shared.Next(Streets.Length)],
                locality = Cities[Random.Shared.Next(Cities.Length)],
                adminLevel1 = "IL",
                postalCode = RandomLong(60000, 63000).ToString(),
                country = "US",
            };
            address.formattedAddress = $"{address.streetNumber} {address.route}, {address.locality} {address.adminLevel1} {address.postalCode}";
            return address;
        }
    }
}
