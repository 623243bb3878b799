/*
 * Deserializes JSON into EntityValues without using type metadata. The root object becomes
 * EntityValues, nested objects become read-only dictionaries, arrays become read-only collections,
 * and primitive tokens stay as the reader's raw values. ReadJson starts a recursion in which
 * ReadValue picks ReadObject or ReadList by token, and each of those calls ReadValue back for
 * every child. Serializing is refused.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Timelines
{
  /// <summary>
  /// Newtosoft.Json's <see cref="ExpandoObjectConverter"/> can be used instead of a custon implementation.
  /// Unfortunately no TrueIsolationMode is tested agains that and entitities values change dictionaries preferted to be serialized without {"$type":"System.Dynamic.ExpandoObject"} property
  /// </summary>
  public class EntityValuesConverter : JsonConverter
  {
    #region Constructors

    public EntityValuesConverter()
    {
    }

    #endregion

    #region Methods

    /// <summary>
    /// Writing is disabled both here and through CanWrite, so the converter only works in one
    /// direction.
    /// </summary>
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
      throw new NotSupportedException("EntityValuesConverter should only be used while deserializing.");
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      return ReadValue(reader, true);
    }

    /// <summary>
    /// first is true only for the call from ReadJson, and every nested call passes false, so only
    /// the outermost object can become EntityValues.
    /// </summary>
    private object ReadValue(JsonReader reader, bool first)
    {
      // Leading comment tokens are skipped; running out of input while skipping them throws
      // instead of returning null.
      while (reader.TokenType == JsonToken.Comment)
        if (!reader.Read())
          throw new JsonSerializationException("Unexpected end when reading EntityValues.");

      switch (reader.TokenType)
      {
        case JsonToken.StartObject:
          return ReadObject(reader, first);
        case JsonToken.StartArray:
          return ReadList(reader);
        case JsonToken.Integer:
        case JsonToken.Float:
        case JsonToken.String:
        case JsonToken.Boolean:
        case JsonToken.Null:
        case JsonToken.Undefined:
        case JsonToken.Date:
        case JsonToken.Bytes:
          // Primitive tokens, including null, are returned as the reader's own Value with no
          // conversion.
          return reader.Value;
        default:
          throw new JsonSerializationException($"Unexpected token when converting EntityValues: {reader.TokenType}");
      }
    }

    private ReadOnlyCollection<object> ReadList(JsonReader reader)
    {
      IList<object> list = new List<object>();

      // Each Read moves past the previous element; a nested object or array is consumed by the
      // recursive call up to its closing token, so the loop resumes at the next sibling.
      while (reader.Read())
      {
        switch (reader.TokenType)
        {
          case JsonToken.Comment:
            break;
          default:
            var v = ReadValue(reader, false);

            list.Add(v);
            break;
          case JsonToken.EndArray:
            return new ReadOnlyCollection<object>(list);
        }
      }

      throw new JsonSerializationException("Unexpected end when reading ExpandoObject.");
    }

    private object ReadObject(JsonReader reader, bool first)
    {
      var expandoObject = new Dictionary<string, object>();

      while (reader.Read())
      {
        switch (reader.TokenType)
        {
          case JsonToken.PropertyName:
            var propertyName = reader.Value.ToString();

            if (!reader.Read())
              throw new JsonSerializationException("Unexpected end when reading ExpandoObject.");

            var v = ReadValue(reader, false);

            // Indexer assignment means a repeated property name keeps the last value instead of
            // throwing.
            expandoObject[propertyName] = v;
            break;
          case JsonToken.Comment:
            break;
          case JsonToken.EndObject:

            // in this case we read entity values - the root value in recursion - the first call should be EntityValues
            if (first)
              return new EntityValues(expandoObject);

            // For example, {"a":{"b":1},"c":[2]} yields EntityValues whose "a" is a read-only
            // dictionary holding b and whose "c" is a read-only collection holding 2.
            return new ReadOnlyDictionary<string, object>(expandoObject);
        }
      }

      throw new JsonSerializationException("Unexpected end when reading ExpandoObject.");
    }

    /// <summary>
    /// Only the exact EntityValues type is claimed, not types derived from it.
    /// </summary>
    public override bool CanConvert(Type objectType)
    {
      return objectType == typeof(EntityValues);
    }

    #endregion

    #region Properties

    public override bool CanWrite => false;

    #endregion

  }
}
