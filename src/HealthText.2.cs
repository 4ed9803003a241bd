using System.Globalization;

namespace MycopunkHealthNumbers
{
    // Formats the health readout — "health / max" plus an optional "(max)" suffix while the cap is
    // below 1 — and caches the result (the HUD asks again every frame; the string only changes when
    // a value does).
    internal sealed class HealthText
    {
        private float _health = float.NaN, _max = float.NaN, _cap = float.NaN;
        private int _decimals = -1;
        private string _text, _format, _capFormat;

        public string Get(float health, float max, float cap, int decimals, string format, string capFormat)
        {
            // The cap is forced to 1 when it is full or when capFormat is empty, so the suffix is
            // never built and the cache key stays stable.
            if (cap >= 1f || string.IsNullOrEmpty(capFormat)) cap = 1f;
            if (_text != null && health == _health && max == _max && cap == _cap
                && decimals == _decimals && format == _format && capFormat == _capFormat)
                return _text;

            _health = health; _max = max; _cap = cap; _decimals = decimals; _format = format; _capFormat = capFormat;
            // Decimals 1 gives "F1", for example 87.46 shown as "87.5"; a negative value makes
            // ToString throw.
            string fmt = "F" + decimals;
            string cur = health.ToString(fmt, CultureInfo.InvariantCulture);
            string max2 = max.ToString(fmt, CultureInfo.InvariantCulture);
            // With max 100 and cap 0.6 under the default layout the text is "60 / 60 (100)":
            // health, then capped max, then the full max in the suffix.
            _text = cap < 1f
                ? SafeFormat(format, cur + " / " + (max * cap).ToString(fmt, CultureInfo.InvariantCulture),
                             cur, (max * cap).ToString(fmt, CultureInfo.InvariantCulture))
                    + SafeFormat(capFormat, " (" + max2 + ")", max2)
                : SafeFormat(format, cur + " / " + max2, cur, max2);
            return _text;
        }

        // A user-edited format string must never throw from the UI update — fall back to the default text.
        private static string SafeFormat(string format, string fallback, params object[] args)
        {
            // An index past the arguments, such as {2}, throws FormatException and gives the
            // built-in fallback; a null format throws ArgumentNullException, which is not caught
            // here.
            try { return string.Format(CultureInfo.InvariantCulture, format, args); }
            catch (System.FormatException) { return fallback; }
        }
    }
}
