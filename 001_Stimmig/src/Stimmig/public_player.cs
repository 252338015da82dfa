/*
 * Reads and writes the public player's host, link and desktop flag as a JSON record, passing each
 * member's path to the readers.
 */
namespace Stimmig;

/// <summary>The public player's JSON wire.</summary>
sealed record public_player( string host, string link, bool desktop )
{
   /// <summary>Reads the public player document.</summary>
   public static public_player from_json( json_value value ) => new(
      json.as_text( value.member( "host" ), "public_player.host" ),
      json.as_text( value.member( "link" ), "public_player.link" ),
      json.as_flag( value.member( "desktop" ), "public_player.desktop" ) );

   /// <summary>
   /// Writes the same three members that from_json reads back.
   /// </summary>
   public json_value to_json() => json.record()
      .set( "host", json.text( host ) )
      .set( "link", json.text( link ) )
      .set( "desktop", json.flag( desktop ) );
}
