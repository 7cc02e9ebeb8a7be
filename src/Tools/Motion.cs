using System;
using System.Globalization;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MelsaNex.ModCore.Tools;

/// <summary>
/// Idle motion for placed pieces: slow rotation plus a vertical bob.
///
/// The parameters ride on the object's own name, so a copy of the object
/// carries them along and its driver reads them back on its first update.
/// </summary>
public static class Motion
{
    private const string Tag = "|motion ";

    public static void Add(GameObject go, float spin, float bob, float period)
    {
        if (go == null) return;
        // The injected type must be registered with Il2Cpp before AddComponent, and only once.
        if (!ClassInjector.IsTypeRegisteredInIl2Cpp<MotionDriver>())
            ClassInjector.RegisterTypeInIl2Cpp<MotionDriver>();
        var name = go.name;
        var at = name.IndexOf(Tag, StringComparison.Ordinal);
        // A previous tag is cut off, so calling again replaces the parameters instead of stacking
        // them.
        if (at >= 0) name = name.Substring(0, at);
        // Invariant formatting matches Read. A period of 0 becomes 0.1, keeping the bob's divisor
        // away from zero.
        go.name = name + Tag + FormattableString.Invariant(
            $"{spin} {bob} {Math.Max(0.1f, period)}");
        if (go.GetComponent<MotionDriver>() == null) go.AddComponent<MotionDriver>();
    }

    internal static bool Read(string name, out float spin, out float bob, out float period)
    {
        spin = bob = 0f;
        period = 1f;
        // A null name reads as untagged.
        var at = name?.IndexOf(Tag, StringComparison.Ordinal) ?? -1;
        if (at < 0) return false;
        var p = name.Substring(at + Tag.Length).Split(' ');
        return p.Length >= 3
            && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out spin)
            && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out bob)
            // anything the name carries after the period's number is ignored
            && float.TryParse(Leading(p[2]), NumberStyles.Float, CultureInfo.InvariantCulture, out period);
    }

    /// <summary>
    /// Keeps only the number's leading characters, so a copy named "...|motion 30 0.1 2(Clone)"
    /// still reads 2.
    /// </summary>
    private static string Leading(string s)
    {
        var i = 0;
        while (i < s.Length
            && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == '-' || s[i] == 'E' || s[i] == 'e' || s[i] == '+')) i++;
        return s.Substring(0, i);
    }
}

internal sealed class MotionDriver : MonoBehaviour
{
    private bool _ready, _on;
    private float _spin, _bob, _period, _phase, _angle;
    private Vector3 _home;
    private Quaternion _start;

    public MotionDriver(IntPtr ptr) : base(ptr) { }

    public void Update()
    {
        if (!_ready)
        {
            _ready = true;
            // Read once. Renaming the object later does not change a running driver.
            _on = Motion.Read(gameObject.name, out _spin, out _bob, out _period);
            _home = transform.localPosition;
            _start = transform.localRotation;
            // phase per instance, so a board of them doesn't bob in unison
            _phase = (GetInstanceID() & 1023) / 1023f * Mathf.PI * 2f;
            _angle = _phase * Mathf.Rad2Deg;
            // A name without a valid tag switches the driver off for good.
            if (!_on) { enabled = false; return; }
        }
        var dt = Time.deltaTime;
        // Spin is in degrees per second. The modulo keeps the angle bounded, within ±360 for
        // negative spin.
        _angle = (_angle + _spin * dt) % 360f;
        transform.localRotation = _start * Quaternion.Euler(0f, _angle, 0f);
        // A full bob cycle every _period seconds, of height ±_bob around the stored position.
        transform.localPosition = _home + new Vector3(0f,
            _bob * Mathf.Sin(Time.time * Mathf.PI * 2f / _period + _phase), 0f);
    }
}
