/*
 * A user or group match; the tests expect StorageKey to hold a group's DN or a user's domain
 * login.
 */
namespace FenleLio.RDSM.Shared.Models;

public class AdPrincipal
{
    public string DisplayName { get; set; } = "";
    public string StorageKey { get; set; } = "";
    public bool IsGroup { get; set; }
}
