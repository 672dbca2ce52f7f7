/*
 * Holds the current user's profile as returned by the server, mapping snake_case JSON fields and
 * adding a display name.
 */
using System.Text.Json.Serialization;

namespace LordeLio.FennoVex;

public sealed record SolderioUser(
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("first_name")] string FirstName,
    [property: JsonPropertyName("last_name")] string LastName,
    [property: JsonPropertyName("roles")] IReadOnlyList<string> Roles)
{
    /// <summary>
    /// Joins the non-blank first and last names; if both are blank, Username is used.
    /// </summary>
    [JsonIgnore] public string DisplayName
        => string.Join(" ", new[] { FirstName, LastName }.Where(value => !string.IsNullOrWhiteSpace(value))).Trim() is { Length: > 0 } name ? name : Username;
}
