using System;
using BepInEx.Configuration;

namespace Strafchat;
// A list of acceptable values whose choices can be replaced later; any value of the type passes.
internal sealed class PickerValues<T> : AcceptableValueList<T> where T : IEquatable<T> {
  internal T[] Choices;
  /// <summary>
  /// Null Choices falls back to the constructor's list.
  /// </summary>
  public override T[] AcceptableValues => Choices ?? base.AcceptableValues;
  /// <summary>
  /// Any value of type T passes unchanged.
  /// </summary>
  public override object Clamp(object value) => value is T ? value : base.Clamp(value);
  internal PickerValues(T[] values) : base(values) { Choices = values; }
}
