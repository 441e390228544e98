/*
 * Runs one AdService query from the command line: the first argument picks the query and the
 * second is its input. Each result prints as one line, with tab-separated fields for groups and
 * principals.
 */
using FenleLio.RDSM.Shared.Services;

// A missing second argument becomes an empty string and is passed on as is.
var arg = args.Length > 1 ? args[1] : "";
IEnumerable<string> lines = args.FirstOrDefault() switch
{
    "groups" => AdService.SearchGroups(arg).Select(g => $"{g.DisplayName}\t{g.DistinguishedName}"),
    "find" => [AdService.FindGroupDn(arg) ?? "(none)"],
    "computers" => AdService.GetComputersInGroup(arg),
    "users" => AdService.GetUsersInGroup(arg),
    "principals" => AdService.SearchPrincipals(arg).Select(p => $"{(p.IsGroup ? "group" : "user")}\t{p.DisplayName}\t{p.StorageKey}"),
    _ => ["usage: groups [FILTER] | find NAME | computers DN | users DN | principals FILTER"]
};
foreach (var line in lines) Console.WriteLine(line);
