using System.Globalization;

namespace MycopunkHealthNumbers;

/// <summary>
/// Formats a player's health with the configured number of decimal places and caches the string,
/// so it is only rebuilt when one of the inputs changes.
/// </summary>
internal sealed class HealthText
{
    /// <summary>
    /// NaN never compares equal, so these sentinels cannot match a real input. A NaN health or max
    /// therefore rebuilds the string on every call.
    /// </summary>
    float _health = float.NaN;
    float _max = float.NaN;
    float _cap = float.NaN;
    int _decimals = -1;
    string _format;
    string _capFormat;
    string _text;

    public string Get(float health, float max, float cap, int decimals, string format, string capFormat)
    {
        // A cap of 1 or more, or an empty CapFormat, is folded to 1. That makes it format as
        // uncapped and hit the same cache entry as uncapped.
        if (cap >= 1f || string.IsNullOrEmpty(capFormat))
            cap = 1f;
        if (_text != null && health == _health && max == _max && cap == _cap &&
            decimals == _decimals && format == _format && capFormat == _capFormat)
            return _text;

        _health = health;
        _max = max;
        _cap = cap;
        _decimals = decimals;
        _format = format;
        _capFormat = capFormat;

        string numberFormat = "F" + decimals;
        string h = health.ToString(numberFormat, CultureInfo.InvariantCulture);
        string m = max.ToString(numberFormat, CultureInfo.InvariantCulture);
        if (cap < 1f)
        {
            // With max 100, cap 0.75, one decimal and the default formats, this gives "50.0 / 75.0
            // (100.0)".
            string capped = (max * cap).ToString(numberFormat, CultureInfo.InvariantCulture);
            _text = SafeFormat(format, h + " / " + capped, h, capped)
                  + SafeFormat(capFormat, " (" + m + ")", m);
        }
        else
        {
            _text = SafeFormat(format, h + " / " + m, h, m);
        }
        return _text;
    }

    /// <summary>A bad user-supplied format string must not break the display.</summary>
    static string SafeFormat(string format, string fallback, params object[] args)
    {
        // A format with an unmatched brace or an index past the arguments, such as "{2}", falls
        // back to the plain text.
        try { return string.Format(CultureInfo.InvariantCulture, format, args); }
        catch (System.FormatException) { return fallback; }
    }
}
