/*
 * Defines the shapes the API client decodes replies into, using case-insensitive property
 * matching. Most text fields go through FlexibleStringConverter, so a JSON string or number lands
 * in the same string property. The bool and int fields have no such converter, and a wrongly typed
 * value there fails the whole decode, which the client reports as "bad_response". Missing fields
 * keep their defaults: null, or false for Ok, Premium and Locked.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MibeZa.Core.Api {
    /// <summary>
    /// Lenient string decoder: some backend fields arrive as either a string or a number.
    /// </summary>
    public sealed class FlexibleStringConverter : JsonConverter<string?> {
        /// <summary>
        /// Integers that fit in a long become plain invariant text, e.g. 42 gives "42", while other
        /// numbers such as 1.5 go through double and give "1.5"; true and false yield null.
        /// </summary>
        public override string? Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType switch {
                JsonTokenType.String => reader.GetString(),
                JsonTokenType.Number => reader.TryGetInt64(out var l) ? l.ToString(CultureInfo.InvariantCulture) : reader.GetDouble().ToString(CultureInfo.InvariantCulture),
                JsonTokenType.Null => null,
                _ => null,
            };

        /// <summary>
        /// Always writes a JSON string, so a value that was read from a number is written back as a
        /// quoted string.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) {
            if (value == null) writer.WriteNullValue();
            else writer.WriteStringValue(value);
        }
    }

    public sealed class User {
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Id { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Email { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Plan { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? CreatedAt { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? ReferralCode { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? AffiliateCode { get; set; }

        [JsonIgnore]
        public bool IsPremium => Plan is not null && Plan != "free";
        [JsonIgnore]
        public string EffectiveReferralCode => ReferralCode ?? AffiliateCode ?? Id ?? "";
    }

    public sealed class Server {
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Id { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Name { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Country { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? CountryCode { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? City { get; set; }
        /// <summary>
        /// These bools take no converter, so a value sent as the string "true" fails decoding of
        /// the whole server list.
        /// </summary>
        public bool Premium { get; set; }
        public bool Locked { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Host { get; set; }
        /// <summary>
        /// The port must be a JSON number; a quoted port fails the decode.
        /// </summary>
        public int? Port { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Scheme { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Username { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Password { get; set; }
    }

    public sealed class AuthEnvelope {
        /// <summary>
        /// A reply without "ok" leaves this false, so it reads as a failure.
        /// </summary>
        public bool Ok { get; set; }
        public string? Token { get; set; }
        public User? User { get; set; }
        /// <summary>
        /// Error and Message have no flexible converter, so a numeric code here fails decoding
        /// instead of being converted.
        /// </summary>
        public string? Error { get; set; }
        public string? Message { get; set; }
    }

    public sealed class MeEnvelope {
        public bool Ok { get; set; }
        public User? User { get; set; }
        public string? Error { get; set; }
    }

    public sealed class ServersEnvelope {
        public bool Ok { get; set; }
        public string? Plan { get; set; }
        public List<Server>? Servers { get; set; }
        public string? Error { get; set; }
    }

    public sealed class BasicEnvelope {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
    }

    public sealed class WgEnvelope {
        public bool Ok { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Address { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Dns { get; set; }
        public WgServer? Server { get; set; }
        public string? Error { get; set; }

        /// <summary>
        /// Holds the peer details returned by "wg/register"; PersistentKeepalive stays null when
        /// the server omits it.
        /// </summary>
        public sealed class WgServer {
            [JsonConverter(typeof(FlexibleStringConverter))]
            public string? Id { get; set; }
            [JsonConverter(typeof(FlexibleStringConverter))]
            public string? Endpoint { get; set; }
            [JsonConverter(typeof(FlexibleStringConverter))]
            public string? EndpointIp { get; set; }
            [JsonConverter(typeof(FlexibleStringConverter))]
            public string? PublicKey { get; set; }
            [JsonConverter(typeof(FlexibleStringConverter))]
            public string? AllowedIPs { get; set; }
            public int? PersistentKeepalive { get; set; }
        }
    }
}
