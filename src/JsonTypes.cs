/*
 * Defines three JSON message types and two generic helpers that turn them into JSON text and back.
 * The first type carries action and command strings, the second carries eight comment fields, and
 * the third carries status and msg strings. Each type's ToString calls json and each FromJsonStr
 * calls unjson, so the DataMember names set the JSON keys in both directions. Each type also
 * provides value equality, hashing and ordering over all of its fields. Comparison and equality
 * take the fields in declaration order, while the hash takes them in reverse order. In the shown
 * code, fields are set only by constructors and by deserialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

[CompilationMapping(SourceConstructFlags.Module)]
public static partial class JsonTypes
{
  /// <summary>
  /// Writes a [DataContract] value as JSON text, UTF-8 on the wire, under its DataMember names.
  /// </summary>
  public static string json<T>(T obj)
  {
    // A new serializer is built on every call from the static type T, so callers pay that setup
    // cost each time. The contract it reads is the one declared on T.
    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof (T));
    using (MemoryStream memoryStream = new MemoryStream())
    {
      // WriteObject fills the stream with UTF-8 bytes, so the same encoding must be used to turn
      // them back into a string.
      serializer.WriteObject(memoryStream, obj);
      // ToArray copies only the bytes written, not the stream's spare capacity, so no trailing
      // zero bytes reach the decoded string.
      return Encoding.UTF8.GetString(memoryStream.ToArray());
    }
  }

  /// <summary>
  /// Reverses json: it encodes the text as UTF-8 and lets the serializer rebuild a T from the
  /// DataMember keys. Members missing from the text keep their default values, null or 0. Malformed
  /// JSON makes ReadObject throw, and a null str makes GetBytes throw before any parsing starts.
  /// </summary>
  public static T unjson<T>(string str)
  {
    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof (T));
    using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(str)))
      return (T) serializer.ReadObject(memoryStream);
  }

  /// <summary>
  /// An action/command pair that serializes as an object with the keys "action" and "command".
  /// </summary>
  [DataContract]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  [Serializable]
  public sealed class LunaCommand : IEquatable<LunaCommand>, IStructuralEquatable, IComparable<LunaCommand>, IComparable, IStructuralComparable
  {
    /// <summary>
    /// Serialized under the key "action". The serializer writes this field directly, bypassing the
    /// constructor, when reading JSON.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DataMember(Name = "action")]
    internal string actionValue;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DataMember(Name = "command")]
    internal string commandValue;

    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string action
    {
      get
      {
        return this.actionValue;
      }
    }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public string command
    {
      get
      {
        return this.commandValue;
      }
    }

    /// <summary>
    /// The only constructor takes arguments in the same order the comparison uses them: action
    /// first, then command.
    /// </summary>
    public LunaCommand(string action, string command)
    {
      this.actionValue = action;
      this.commandValue = command;
    }

    /// <summary>
    /// Orders instances by action, then by command, using ordinal (char-code) comparison. A null
    /// argument sorts before any instance, because the method returns 1 when obj is null.
    /// </summary>
    public int CompareTo(JsonTypes.LunaCommand obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          // CompareOrdinal compares raw UTF-16 code units, so "B" sorts before "a". A null string
          // sorts before any non-null string.
          int num = string.CompareOrdinal(this.actionValue, obj.actionValue);
          if (num < 0 || num > 0)
            return num;
          return string.CompareOrdinal(this.commandValue, obj.commandValue);
        }
        else
          return 1;
      }
      else
      {
        if (obj != null)
          return -1;
        else
          return 0;
      }
    }

    /// <summary>
    /// The cast throws InvalidCastException for an object of another type. A null argument casts to
    /// null and therefore compares as greater (returns 1).
    /// </summary>
    public int CompareTo(object obj)
    {
      return this.CompareTo((JsonTypes.LunaCommand) obj);
    }

    /// <summary>
    /// Uses the same ordering as the typed overload. The comp argument is never consulted, because
    /// both fields are strings compared ordinally.
    /// </summary>
    public int CompareTo(object obj, IComparer comp)
    {
      JsonTypes.LunaCommand lunaCommand = (JsonTypes.LunaCommand) obj;
      if (this != null)
      {
        if (lunaCommand != null)
        {
          int num = string.CompareOrdinal(this.actionValue, lunaCommand.actionValue);
          if (num < 0 || num > 0)
            return num;
          return string.CompareOrdinal(this.commandValue, lunaCommand.commandValue);
        }
        else
          return 1;
      }
      else
      {
        if (lunaCommand != null)
          return -1;
        else
          return 0;
      }
    }

    /// <summary>
    /// Mixes the field hashes starting from 0: command first, then action. Each step adds the
    /// constant, the field hash and the previous value shifted left by 6 and right by 2. A null
    /// field contributes 0.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
      if (this != null)
      {
        int num1 = 0;
        int num2 = this.commandValue == null ? 0 : this.commandValue.GetHashCode();
        // With num1 = 0, the shift terms vanish, so num3 is just the constant plus command's hash.
        // Only the final step feeds a non-zero running value through the shifts.
        int num3 = -1640531527 + (num2 + ((num1 << 6) + (num1 >> 2)));
        int num4 = this.actionValue == null ? 0 : this.actionValue.GetHashCode();
        return -1640531527 + (num4 + ((num3 << 6) + (num3 >> 2)));
      }
      else
        return 0;
    }

    /// <summary>
    /// Routes through the structural overload, so the comparer-free hash and the structural hash
    /// agree for the same instance.
    /// </summary>
    public override sealed int GetHashCode()
    {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// Compares both fields with string.Equals, which is ordinal and case-sensitive. The comp
    /// argument is ignored, and an object of another type gives false rather than throwing.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp)
    {
      if (this != null)
      {
        JsonTypes.LunaCommand lunaCommand = obj as JsonTypes.LunaCommand;
        if (lunaCommand != null)
        {
          if (string.Equals(this.actionValue, lunaCommand.actionValue))
          {
            return string.Equals(this.commandValue, lunaCommand.commandValue);
          }
          else
            return false;
        }
        else
          return false;
      }
      else
        return obj == null;
    }

    /// <summary>
    /// Reads an instance from text in the shape ToString writes, for example
    /// {"action":"a","command":"b"}.
    /// </summary>
    public static JsonTypes.LunaCommand FromJsonStr(string str)
    {
      return JsonTypes.unjson<JsonTypes.LunaCommand>(str);
    }

    /// <summary>
    /// Returns JSON rather than a readable summary, so logging or string concatenation of an
    /// instance emits the wire form.
    /// </summary>
    public override string ToString()
    {
      return JsonTypes.json<JsonTypes.LunaCommand>(this);
    }

    /// <summary>
    /// Two instances are equal when both strings match ordinally. Null fields are equal only to
    /// null fields.
    /// </summary>
    public bool Equals(JsonTypes.LunaCommand obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          if (string.Equals(this.actionValue, obj.actionValue))
            return string.Equals(this.commandValue, obj.commandValue);
          else
            return false;
        }
        else
          return false;
      }
      else
        return obj == null;
    }

    /// <summary>
    /// Any non-LunaCommand argument, including null, yields false. Otherwise the call is delegated
    /// to the typed overload so both paths share one rule.
    /// </summary>
    public override sealed bool Equals(object obj)
    {
      JsonTypes.LunaCommand lunaCommand = obj as JsonTypes.LunaCommand;
      if (lunaCommand != null)
        return this.Equals(lunaCommand);
      else
        return false;
    }
  }

  /// <summary>
  /// A comment record with lock flag, colour, text, size, user, mode, stime and timestamp. It is
  /// compared, equated and hashed across all eight fields.
  /// </summary>
  [DataContract]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  [Serializable]
  public sealed class LunaComment : IEquatable<LunaComment>, IStructuralEquatable, IComparable<LunaComment>, IComparable, IStructuralComparable
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DataMember(Name = "islock")]
    internal string islockValue;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DataMember(Name = "color")]
    internal int colorValue;
    /// <summary>
    /// The JSON key is "message" even though the property is named text, so incoming JSON must use
    /// "message" for this field to be filled.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DataMember(Name = "message")]
    internal string textValue;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DataMember(Name = "size")]
    internal int sizeValue;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DataMember(Name = "user")]
    internal string userValue;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DataMember(Name = "mode")]
    internal string modeValue;
    /// <summary>
    /// A double, unlike the other numeric fields. It is the only field whose comparison and
    /// equality need NaN handling.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DataMember(Name = "stime")]
    internal double stimeValue;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DataMember(Name = "timestamp")]
    internal int timestampValue;

    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string islock
    {
      get
      {
        return this.islockValue;
      }
    }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public int color
    {
      get
      {
        return this.colorValue;
      }
    }

    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public string text
    {
      get
      {
        return this.textValue;
      }
    }

    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public int size
    {
      get
      {
        return this.sizeValue;
      }
    }

    [CompilationMapping(SourceConstructFlags.Field, 4)]
    public string user
    {
      get
      {
        return this.userValue;
      }
    }

    [CompilationMapping(SourceConstructFlags.Field, 5)]
    public string mode
    {
      get
      {
        return this.modeValue;
      }
    }

    [CompilationMapping(SourceConstructFlags.Field, 6)]
    public double stime
    {
      get
      {
        return this.stimeValue;
      }
    }

    [CompilationMapping(SourceConstructFlags.Field, 7)]
    public int timestamp
    {
      get
      {
        return this.timestampValue;
      }
    }

    /// <summary>
    /// Parameter order matches the field indexes 0 to 7 and the order that CompareTo and Equals
    /// walk the fields.
    /// </summary>
    public LunaComment(string islock, int color, string text, int size, string user, string mode, double stime, int timestamp)
    {
      this.islockValue = islock;
      this.colorValue = color;
      this.textValue = text;
      this.sizeValue = size;
      this.userValue = user;
      this.modeValue = mode;
      this.stimeValue = stime;
      this.timestampValue = timestamp;
    }

    /// <summary>
    /// Lexicographic ordering over the eight fields in declaration order: the first field that
    /// differs decides the result. Strings are compared ordinally and numbers by value.
    /// </summary>
    public int CompareTo(JsonTypes.LunaComment obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          int num1 = string.CompareOrdinal(this.islockValue, obj.islockValue);
          if (num1 < 0 || num1 > 0)
            return num1;
          // Ternaries are used instead of subtraction, so extreme values cannot wrap around. For
          // colorValue = int.MinValue and obj.colorValue = 1, the result is -1, whereas
          // subtraction would overflow to a positive number.
          int num2 = this.colorValue < obj.colorValue ? -1 : (this.colorValue > obj.colorValue ? 1 : 0);
          if (num2 < 0 || num2 > 0)
            return num2;
          int num3 = string.CompareOrdinal(this.textValue, obj.textValue);
          if (num3 < 0 || num3 > 0)
            return num3;
          int num4 = this.sizeValue < obj.sizeValue ? -1 : (this.sizeValue > obj.sizeValue ? 1 : 0);
          if (num4 < 0 || num4 > 0)
            return num4;
          int num5 = string.CompareOrdinal(this.userValue, obj.userValue);
          if (num5 < 0 || num5 > 0)
            return num5;
          int num6 = string.CompareOrdinal(this.modeValue, obj.modeValue);
          if (num6 < 0 || num6 > 0)
            return num6;
          double a = this.stimeValue;
          double b = obj.stimeValue;
          // For ordinary numbers the first three tests decide the result. Only when neither < nor
          // > nor == holds (a NaN is involved) is F#'s generic comparison called with its default
          // comparer.
          int num7 = a < b ? -1 : (a > b ? 1 : (a == b ? 0 : LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(LanguagePrimitives.GenericComparer, a, b)));
          if (num7 < 0 || num7 > 0)
            return num7;
          return this.timestampValue < obj.timestampValue ? -1 : (this.timestampValue > obj.timestampValue ? 1 : 0);
        }
        else
          return 1;
      }
      else
      {
        if (obj != null)
          return -1;
        else
          return 0;
      }
    }

    public int CompareTo(object obj)
    {
      return this.CompareTo((JsonTypes.LunaComment) obj);
    }

    /// <summary>
    /// Identical to the typed overload except in the NaN case for stime. There, the supplied comp
    /// is passed to the generic comparison instead of the default one.
    /// </summary>
    public int CompareTo(object obj, IComparer comp)
    {
      JsonTypes.LunaComment lunaComment = (JsonTypes.LunaComment) obj;
      if (this != null)
      {
        if (lunaComment != null)
        {
          int num1 = string.CompareOrdinal(this.islockValue, lunaComment.islockValue);
          if (num1 < 0 || num1 > 0)
            return num1;
          int num2 = this.colorValue < lunaComment.colorValue ? -1 : (this.colorValue > lunaComment.colorValue ? 1 : 0);
          if (num2 < 0 || num2 > 0)
            return num2;
          int num3 = string.CompareOrdinal(this.textValue, lunaComment.textValue);
          if (num3 < 0 || num3 > 0)
            return num3;
          int num4 = this.sizeValue < lunaComment.sizeValue ? -1 : (this.sizeValue > lunaComment.sizeValue ? 1 : 0);
          if (num4 < 0 || num4 > 0)
            return num4;
          int num5 = string.CompareOrdinal(this.userValue, lunaComment.userValue);
          if (num5 < 0 || num5 > 0)
            return num5;
          int num6 = string.CompareOrdinal(this.modeValue, lunaComment.modeValue);
          if (num6 < 0 || num6 > 0)
            return num6;
          double a = this.stimeValue;
          double b = lunaComment.stimeValue;
          int num7 = a < b ? -1 : (a > b ? 1 : (a == b ? 0 : LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, a, b)));
          if (num7 < 0 || num7 > 0)
            return num7;
          return this.timestampValue < lunaComment.timestampValue ? -1 : (this.timestampValue > lunaComment.timestampValue ? 1 : 0);
        }
        else
          return 1;
      }
      else
      {
        if (lunaComment != null)
          return -1;
        else
          return 0;
      }
    }

    /// <summary>
    /// Hashes the fields in reverse declaration order: timestamp, stime, mode, user, size, text,
    /// color, islock. Ints are added as they are and null strings count as 0. Only the stime hash
    /// goes through comp.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
      if (this != null)
      {
        int num1 = 0;
        int num2 = -1640531527 + (this.timestampValue + ((num1 << 6) + (num1 >> 2)));
        // The double is hashed through F#'s generic hash with the caller's comparer rather than
        // through double.GetHashCode.
        int num3 = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, this.stimeValue) + ((num2 << 6) + (num2 >> 2)));
        int num4 = this.modeValue == null ? 0 : this.modeValue.GetHashCode();
        int num5 = -1640531527 + (num4 + ((num3 << 6) + (num3 >> 2)));
        int num6 = this.userValue == null ? 0 : this.userValue.GetHashCode();
        int num7 = -1640531527 + (num6 + ((num5 << 6) + (num5 >> 2)));
        int num8 = -1640531527 + (this.sizeValue + ((num7 << 6) + (num7 >> 2)));
        int num9 = this.textValue == null ? 0 : this.textValue.GetHashCode();
        int num10 = -1640531527 + (num9 + ((num8 << 6) + (num8 >> 2)));
        int num11 = -1640531527 + (this.colorValue + ((num10 << 6) + (num10 >> 2)));
        int num12 = this.islockValue == null ? 0 : this.islockValue.GetHashCode();
        return -1640531527 + (num12 + ((num11 << 6) + (num11 >> 2)));
      }
      else
        return 0;
    }

    public override sealed int GetHashCode()
    {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// Checks every field in declaration order and stops at the first mismatch. Strings use ordinal
    /// string.Equals and numbers use ==, and comp is not consulted.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp)
    {
      if (this != null)
      {
        JsonTypes.LunaComment lunaComment = obj as JsonTypes.LunaComment;
        if (lunaComment != null)
        {
          if (string.Equals(this.islockValue, lunaComment.islockValue))
          {
            if (this.colorValue == lunaComment.colorValue)
            {
              if (string.Equals(this.textValue, lunaComment.textValue))
              {
                if (this.sizeValue == lunaComment.sizeValue)
                {
                  if (string.Equals(this.userValue, lunaComment.userValue))
                  {
                    if (string.Equals(this.modeValue, lunaComment.modeValue))
                    {
                      if (this.stimeValue == lunaComment.stimeValue)
                      {
                        return this.timestampValue == lunaComment.timestampValue;
                      }
                      else
                        return false;
                    }
                    else
                      return false;
                  }
                  else
                    return false;
                }
                else
                  return false;
              }
              else
                return false;
            }
            else
              return false;
          }
          else
            return false;
        }
        else
          return false;
      }
      else
        return obj == null;
    }

    /// <summary>
    /// Reads text whose comment body sits under "message", as ToString writes it.
    /// </summary>
    public static JsonTypes.LunaComment FromJsonStr(string str)
    {
      return JsonTypes.unjson<JsonTypes.LunaComment>(str);
    }

    /// <summary>
    /// Emits all eight DataMember keys, including "islock", "message" and "stime".
    /// </summary>
    public override string ToString()
    {
      return JsonTypes.json<JsonTypes.LunaComment>(this);
    }

    /// <summary>
    /// Same field-by-field check as the structural overload, except for how two NaN stime values
    /// are treated.
    /// </summary>
    public bool Equals(JsonTypes.LunaComment obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          if (string.Equals(this.islockValue, obj.islockValue))
          {
            if (this.colorValue == obj.colorValue)
            {
              if (string.Equals(this.textValue, obj.textValue))
              {
                if (this.sizeValue == obj.sizeValue)
                {
                  if (string.Equals(this.userValue, obj.userValue))
                  {
                    if (string.Equals(this.modeValue, obj.modeValue))
                    {
                      double a = this.stimeValue;
                      double b = obj.stimeValue;
                      // Two NaN values count as equal in this overload, while Equals(object,
                      // IEqualityComparer) uses plain == and treats them as unequal.
                      if ((double.IsNaN(a) && double.IsNaN(b)) || a == b)
                        return this.timestampValue == obj.timestampValue;
                      else
                        return false;
                    }
                    else
                      return false;
                  }
                  else
                    return false;
                }
                else
                  return false;
              }
              else
                return false;
            }
            else
              return false;
          }
          else
            return false;
        }
        else
          return false;
      }
      else
        return obj == null;
    }

    /// <summary>
    /// Non-LunaComment arguments give false. Otherwise the call goes to the typed overload, so this
    /// overload inherits its NaN rule.
    /// </summary>
    public override sealed bool Equals(object obj)
    {
      JsonTypes.LunaComment lunaComment = obj as JsonTypes.LunaComment;
      if (lunaComment != null)
        return this.Equals(lunaComment);
      else
        return false;
    }
  }

  /// <summary>
  /// A status/msg pair that serializes under the keys "status" and "msg", following the same
  /// pattern as LunaCommand.
  /// </summary>
  [DataContract]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  [Serializable]
  public sealed class LunaReply : IEquatable<LunaReply>, IStructuralEquatable, IComparable<LunaReply>, IComparable, IStructuralComparable
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DataMember(Name = "status")]
    internal string statusValue;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DataMember(Name = "msg")]
    internal string msgValue;

    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string status
    {
      get
      {
        return this.statusValue;
      }
    }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public string msg
    {
      get
      {
        return this.msgValue;
      }
    }

    public LunaReply(string status, string msg)
    {
      this.statusValue = status;
      this.msgValue = msg;
    }

    /// <summary>
    /// Orders by status, then msg, both compared ordinally. A null argument sorts first (the method
    /// returns 1).
    /// </summary>
    public int CompareTo(JsonTypes.LunaReply obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          int num = string.CompareOrdinal(this.statusValue, obj.statusValue);
          if (num < 0 || num > 0)
            return num;
          return string.CompareOrdinal(this.msgValue, obj.msgValue);
        }
        else
          return 1;
      }
      else
      {
        if (obj != null)
          return -1;
        else
          return 0;
      }
    }

    public int CompareTo(object obj)
    {
      return this.CompareTo((JsonTypes.LunaReply) obj);
    }

    /// <summary>
    /// The comp argument is unused. A wrong argument type throws at the cast, and a null argument
    /// compares as greater.
    /// </summary>
    public int CompareTo(object obj, IComparer comp)
    {
      JsonTypes.LunaReply lunaReply = (JsonTypes.LunaReply) obj;
      if (this != null)
      {
        if (lunaReply != null)
        {
          int num = string.CompareOrdinal(this.statusValue, lunaReply.statusValue);
          if (num < 0 || num > 0)
            return num;
          return string.CompareOrdinal(this.msgValue, lunaReply.msgValue);
        }
        else
          return 1;
      }
      else
      {
        if (lunaReply != null)
          return -1;
        else
          return 0;
      }
    }

    /// <summary>
    /// Hashes msg before status with the same mixing steps as the other types, starting from 0 and
    /// adding the constant at each step.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
      if (this != null)
      {
        int num1 = 0;
        int num2 = this.msgValue == null ? 0 : this.msgValue.GetHashCode();
        int num3 = -1640531527 + (num2 + ((num1 << 6) + (num1 >> 2)));
        int num4 = this.statusValue == null ? 0 : this.statusValue.GetHashCode();
        return -1640531527 + (num4 + ((num3 << 6) + (num3 >> 2)));
      }
      else
        return 0;
    }

    public override sealed int GetHashCode()
    {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// Matches only a LunaReply with ordinally equal status and msg, and comp is ignored.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp)
    {
      if (this != null)
      {
        JsonTypes.LunaReply lunaReply = obj as JsonTypes.LunaReply;
        if (lunaReply != null)
        {
          if (string.Equals(this.statusValue, lunaReply.statusValue))
          {
            return string.Equals(this.msgValue, lunaReply.msgValue);
          }
          else
            return false;
        }
        else
          return false;
      }
      else
        return obj == null;
    }

    /// <summary>
    /// Parses text such as {"msg":"m","status":"s"}. JSON keys are matched by name, not by
    /// position.
    /// </summary>
    public static JsonTypes.LunaReply FromJsonStr(string str)
    {
      return JsonTypes.unjson<JsonTypes.LunaReply>(str);
    }

    /// <summary>
    /// Returns the JSON form, so it round-trips with FromJsonStr.
    /// </summary>
    public override string ToString()
    {
      return JsonTypes.json<JsonTypes.LunaReply>(this);
    }

    public bool Equals(JsonTypes.LunaReply obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          if (string.Equals(this.statusValue, obj.statusValue))
            return string.Equals(this.msgValue, obj.msgValue);
          else
            return false;
        }
        else
          return false;
      }
      else
        return obj == null;
    }

    /// <summary>
    /// A null argument or one of another type yields false. Otherwise the typed Equals decides.
    /// </summary>
    public override sealed bool Equals(object obj)
    {
      JsonTypes.LunaReply lunaReply = obj as JsonTypes.LunaReply;
      if (lunaReply != null)
        return this.Equals(lunaReply);
      else
        return false;
    }
  }
}
