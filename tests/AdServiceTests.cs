/*
 * Checks AdService's group and principal queries against a fixed sample directory. It covers name
 * searches, exact lookup of a group's DN, listing of nested members with a depth cut-off, and
 * empty results for a missing group.
 */
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.Shared.Tests;

// Runs against the sample data in stubs/ad/sample.ldif, through stubs/ad/run.sh.
public class AdServiceTests
{
    /// <summary>
    /// Suffix shared by every sample DN, so each expected DN is its CN followed by this.
    /// </summary>
    private const string Ou = ",OU=Sample,DC=lab,DC=test";

    [Fact]
    public void SearchGroupsMatchesNames()
    {
        // Order sorts the tuples, so the check does not depend on the order the directory returns.
        var found = AdService.SearchGroups("Ops").Select(g => (g.DisplayName, g.DistinguishedName)).Order();
        Assert.Equal([("Ops", "CN=Ops" + Ou), ("Ops (EU)", "CN=Ops (EU)" + Ou)], found);
    }

    [Fact]
    public void SearchGroupsWithBlankFilterListsEveryGroup()
    {
        // A blank filter lists every group, including Domain Admins, so only a subset and a count
        // range are checked.
        var names = AdService.SearchGroups(" ").Select(g => g.DisplayName).ToList();
        Assert.Subset(names.ToHashSet(), new HashSet<string> { "Staff", "Ops", "L1", "L5", "Ops (EU)", "Domain Admins" });
        Assert.InRange(names.Count, 40, 50);
    }

    [Fact]
    public void FindGroupDnMatchesTheNameAsWritten()
    {
        Assert.Equal("CN=Ops (EU)" + Ou, AdService.FindGroupDn("Ops (EU)"));
        // The asterisk is not treated as a wildcard, so Ops* matches no group.
        Assert.Null(AdService.FindGroupDn("Ops*"));
        Assert.Null(AdService.FindGroupDn("Nobody"));
    }

    [Fact]
    public void GetComputersInGroupListsNestedComputersOnce() =>
        Assert.Equal(["OPSPC", "PC1"], AdService.GetComputersInGroup("CN=Staff" + Ou));

    [Fact]
    public void GetUsersInGroupListsNestedUsersOnly() =>
        Assert.Equal(["ann", "opsbot"], AdService.GetUsersInGroup("CN=Staff" + Ou));

    [Fact]
    public void MembersBelowFourLevelsAreLeftOut()
    {
        // Only members within four levels of nesting under L1 come back.
        Assert.Equal(["PC2"], AdService.GetComputersInGroup("CN=L1" + Ou));
        Assert.Equal(["ben"], AdService.GetUsersInGroup("CN=L1" + Ou));
    }

    [Fact]
    public void MissingGroupGivesEmptyLists()
    {
        Assert.Empty(AdService.GetComputersInGroup("CN=Nobody" + Ou));
        Assert.Empty(AdService.GetUsersInGroup("CN=Nobody" + Ou));
    }

    [Fact]
    public void SearchPrincipalsListsGroupsByDnThenUsersByLogin()
    {
        var found = AdService.SearchPrincipals("Ops").Select(p => (p.DisplayName, p.StorageKey, p.IsGroup));
        Assert.Equal([("Ops", "CN=Ops" + Ou, true), ("Ops (EU)", "CN=Ops (EU)" + Ou, true), (@"LAB\opsbot", @"LAB\opsbot", false)], found);
        // Unlike SearchGroups, a blank filter returns no principals at all.
        Assert.Empty(AdService.SearchPrincipals(" "));
    }
}
