/*
 * Converts a WPF Point to and from a JSON object with numeric X and Y properties, so serialized
 * Points always take the same readable shape.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace MELVANOR.ImageProcessing.RoiControl
{
    /// <summary>
    /// Custom JsonConverter cho System.Windows.Point: ghi dạng {"X": .., "Y": ..}
    /// </summary>
    public class PointConverter : JsonConverter<Point>
    {
        public override Point Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
                throw new JsonException("Point must be a JSON object");

            double x = 0, y = 0;
            // Reads one property at a time until the closing brace. A missing X or Y stays 0, and
            // any other property's value is skipped, so {"Y":2,"Z":1} yields (0, 2).
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                string name = reader.GetString();
                reader.Read();
                if (name == "X") x = reader.GetDouble();
                else if (name == "Y") y = reader.GetDouble();
                else reader.Skip();
            }
            return new Point(x, y);
        }

        public override void Write(Utf8JsonWriter writer, Point value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteNumber("X", value.X);
            writer.WriteNumber("Y", value.Y);
            writer.WriteEndObject();
        }
    }
}
