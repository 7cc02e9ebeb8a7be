namespace MelsaNex.ModCore.Tools;

/// <summary>How to aim and frame a model when it is drawn to an icon, in plain numbers.</summary>
public sealed class IconView
{
  public float Pitch = 22f;
  public float Yaw = 45f;
  public float Padding = 0.06f;
  /// <summary>How big the model appears in the icon.</summary>
  public float? OrthoSize;
  /// <summary>
  /// How far, as a fraction of the orthographic size, the framed area extends below the
  /// model's floor.
  /// </summary>
  public float? CutBelow;
  public float Ground = 0.04f;

  /// <summary>
  /// Each preset returns a new instance, so changing one never alters the next.
  /// </summary>
  public static IconView Building => new() { CutBelow = 0.25f };
  public static IconView Unit => new() { Pitch = 8f, Yaw = 200f, OrthoSize = 0.34f, Ground = 0.035f };
  /// <summary>
  /// Formatted with the invariant culture so the key does not depend on the decimal separator; an
  /// unset size appears as an empty field.
  /// </summary>
  internal string Key => FormattableString.Invariant($"{Pitch}/{Yaw}/{Padding}/{OrthoSize}/{Ground}/{CutBelow}");
}
