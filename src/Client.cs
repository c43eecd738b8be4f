/*
 * Declares the records that carry JSON data for a remote service: token pairs, an access grant
 * with its connection configs, and lists of selectable choices. There is also an exception for an
 * unavailable address. JsonPropertyName attributes map snake_case wire names onto the positional
 * properties, and fields without one rely on the serializer's own name matching.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolriRex;

public record Tokens( [property: JsonPropertyName( "access_token" )]
                      string Access,
                      [property: JsonPropertyName( "refresh_token" )]
                      string Refresh );

public record Config( string Protocol, string Url );

public record EntryNode( string Id );

/// <summary>
/// The first five parameters have no defaults. If a payload omits the subscription URL, node,
/// managed flag or exit IP, those properties become null or false.
/// </summary>
public record Access( string Status,
                      [property: JsonPropertyName( "expires_at" )]
                      DateTimeOffset Expires,
                      [property: JsonPropertyName( "proxy_id" )]
                      string ProxyId,
                      [property: JsonPropertyName( "route_ready" )]
                      bool Ready, Config[] Configs,
                      [property: JsonPropertyName( "subscription_url" )]
                      string SubscriptionUrl = null, EntryNode Node = null,
                      [property: JsonPropertyName( "entry_managed" )]
                      bool Managed = false,
                      [property: JsonPropertyName( "exit_ip" )]
                      string ExitIp = null );

/// <summary>
/// LatencyMs and LatencyCheckedAt are nullable, so an unmeasured choice carries no number. Ip
/// defaults to an empty string rather than null.
/// </summary>
public record Choice( string      Id, string Label, string Country, bool Current,
                      [property: JsonPropertyName( "latency_ms" )]
                      double?   LatencyMs        = null,
                      [property: JsonPropertyName( "latency_checked_at" )]
                      DateTimeOffset?   LatencyCheckedAt = null,
                      string            Ip               = "" );

/// <summary>
/// The exception takes no arguments and always carries the same fixed message.
/// </summary>
sealed class LocationUnavailable( ) : Exception( "Адрес уже занят или недоступен. Выберите другой." );

/// <summary>
/// Selected stays null when no selection is supplied.
/// </summary>
public record Choices( Choice[] Items, Choice Selected = null );
