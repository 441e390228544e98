/*
 * A directory group's display name and distinguished name, as SearchGroups returns them.
 */
namespace FenleLio.RDSM.Shared.Models;

public class AdGroup
{
    public string DisplayName { get; set; } = "";
    public string DistinguishedName { get; set; } = "";
}
