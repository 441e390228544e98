/*
 * Queries Active Directory over LDAP for computers, users and groups, reading the default naming
 * context from RootDSE before each search. Group expansion follows the "member" attribute
 * recursively and gathers computer cn values or user sAMAccountNames into case-insensitive sets,
 * which are returned sorted. Principal search returns groups keyed by distinguished name and users
 * keyed as NETBIOS\sam, where the NetBIOS name comes from the configuration partition and is
 * cached in two static fields. Search text from callers is escaped before going into filters.
 * Directory errors are caught, so callers get empty lists, null or an empty string instead of
 * exceptions.
 */
using System.DirectoryServices;
using System.Text;
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.Shared.Services;

public static class AdService
{
    /// <summary>
    /// Holds the last NetBIOS name found. It counts as valid only while _cachedNamingContext
    /// matches the context being asked about. An empty result is cached as well, so a context
    /// without a crossRef is not searched again.
    /// </summary>
    private static string? _cachedNetBiosDomain;
    private static string? _cachedNamingContext;

    public static List<string> GetComputersInGroup(string distinguishedName)
    {
        // The case-insensitive set means a computer reached through two nested groups is listed
        // once, and "PC01" and "pc01" collapse into one entry.
        var computers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var entry = new DirectoryEntry("LDAP://" + distinguishedName);
            ExpandGroup(entry, computers, 0);
        }
        catch { }
        // If the group cannot be bound, the set stays empty and this returns an empty list.
        return computers.Order().ToList();
    }

    private static void ExpandGroup(DirectoryEntry entry, HashSet<string> computers, int depth)
    {
        // The top group is depth 0, so members are read through depth 3 and a group met at depth 4
        // returns at once. The cap also ends cycles where groups contain each other.
        if (depth > 3) return;
        foreach (var member in entry.Properties["member"])
        {
            var dn = member?.ToString() ?? "";
            if (string.IsNullOrEmpty(dn)) continue;
            // This try is per member, so one unreadable member does not stop the rest of the walk.
            try
            {
                using var memberEntry = new DirectoryEntry("LDAP://" + dn);
                var classes = memberEntry.Properties["objectClass"];
                bool isComputer = false, isGroup = false;
                foreach (var oc in classes)
                {
                    var s = oc?.ToString() ?? "";
                    if (s == "computer") isComputer = true;
                    if (s == "group") isGroup = true;
                }
                // When an object carries both classes, computer wins and the object is not
                // expanded as a group.
                if (isComputer)
                {
                    // The cn of a computer has no trailing $, unlike its sAMAccountName.
                    var name = memberEntry.Properties["cn"].Value?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(name))
                        computers.Add(name);
                }
                else if (isGroup)
                {
                    ExpandGroup(memberEntry, computers, depth + 1);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Returns the DN of the first group whose cn matches exactly. It returns null when nothing
    /// matches, when RootDSE has no default context, or on any error.
    /// </summary>
    public static string? FindGroupDn(string groupName)
    {
        try
        {
            using var root = new DirectoryEntry("LDAP://RootDSE");
            var ncDn = root.Properties["defaultNamingContext"].Value?.ToString();
            if (string.IsNullOrEmpty(ncDn)) return null;
            using var searchRoot = new DirectoryEntry("LDAP://" + ncDn);
            using var searcher = new DirectorySearcher(searchRoot)
            {
                Filter = "(&(objectClass=group)(cn=" + EscapeLdapFilter(groupName) + "))",
                PropertiesToLoad = { "distinguishedName" }
            };
            var result = searcher.FindOne();
            // Each indexer is null-conditional, so a result without distinguishedName yields null
            // instead of throwing.
            return result?.Properties["distinguishedName"]?[0]?.ToString();
        }
        catch { return null; }
    }

    public static List<AdGroup> SearchGroups(string filter = "")
    {
        var groups = new List<AdGroup>();
        try
        {
            using var root = new DirectoryEntry("LDAP://RootDSE");
            var ncDn = root.Properties["defaultNamingContext"].Value?.ToString();
            if (string.IsNullOrEmpty(ncDn)) return groups;
            // A blank filter lists every group. Otherwise anr does ambiguous name resolution,
            // which matches the text against several naming attributes at once.
            var ldapFilter = string.IsNullOrWhiteSpace(filter)
                ? "(objectClass=group)"
                : "(&(objectClass=group)(anr=" + EscapeLdapFilter(filter) + "))";
            using var searchRoot = new DirectoryEntry("LDAP://" + ncDn);
            // SizeLimit caps the result at 50 entries, so a broad filter returns only part of the
            // matches.
            using var searcher = new DirectorySearcher(searchRoot)
            {
                Filter = ldapFilter,
                SizeLimit = 50,
                PropertiesToLoad = { "cn", "distinguishedName" }
            };
            using var searchResults = searcher.FindAll();
            foreach (SearchResult sr in searchResults)
            {
                var name = sr.Properties["cn"]?[0]?.ToString() ?? "";
                var dn = sr.Properties["distinguishedName"]?[0]?.ToString() ?? "";
                // Entries without a DN are skipped, because the DN is what callers use to expand
                // the group later.
                if (!string.IsNullOrEmpty(dn))
                    groups.Add(new AdGroup { DisplayName = name, DistinguishedName = dn });
            }
        }
        catch { }
        return groups;
    }

    public static List<AdPrincipal> SearchPrincipals(string filter)
    {
        var results = new List<AdPrincipal>();
        if (string.IsNullOrWhiteSpace(filter)) return results;
        try
        {
            using var root = new DirectoryEntry("LDAP://RootDSE");
            var ncDn = root.Properties["defaultNamingContext"].Value?.ToString();
            if (string.IsNullOrEmpty(ncDn)) return results;

            // NetBIOS name enables DOMAIN\username login — fetched before searching users
            var netBios = GetNetBiosDomain(ncDn);

            // The filter matches groups, plus user objects that are not computers. The exclusion
            // is needed because computer objects also carry the user class.
            var ldapFilter = "(&(|(objectClass=group)(&(objectClass=user)(!(objectClass=computer))))(anr=" + EscapeLdapFilter(filter) + "))";
            using var searchRoot = new DirectoryEntry("LDAP://" + ncDn);
            using var searcher = new DirectorySearcher(searchRoot)
            {
                Filter = ldapFilter,
                SizeLimit = 50,
                PropertiesToLoad = { "cn", "distinguishedName", "objectClass", "sAMAccountName" }
            };
            using var searchResults = searcher.FindAll();
            foreach (SearchResult sr in searchResults)
            {
                var name = sr.Properties["cn"]?[0]?.ToString() ?? "";
                var dn = sr.Properties["distinguishedName"]?[0]?.ToString() ?? "";
                var sam = sr.Properties["sAMAccountName"]?[0]?.ToString() ?? "";
                // objectClass is multi-valued, so the whole chain is read into a list before the
                // checks.
                var objectClasses = sr.Properties["objectClass"].Cast<object>().Select(o => o.ToString() ?? "").ToList();
                bool isGroup = objectClasses.Contains("group");
                bool isUser = objectClasses.Contains("user") && !objectClasses.Contains("computer");
                if (!string.IsNullOrEmpty(dn) && (isGroup || isUser))
                {
                    if (isGroup)
                    {
                        results.Add(new AdPrincipal { DisplayName = name, StorageKey = dn, IsGroup = true });
                    }
                    else // isUser
                    {
                        // Users are stored as DOMAIN\user
                        var loginName = string.IsNullOrEmpty(netBios) ? sam : netBios + "\\" + sam;
                        results.Add(new AdPrincipal { DisplayName = loginName, StorageKey = loginName, IsGroup = false });
                    }
                }
            }
        }
        catch { }
        // OrderBy on !IsGroup sorts false first, so groups come before users, and each block is
        // sorted by display name.
        return results.OrderBy(p => !p.IsGroup).ThenBy(p => p.DisplayName).ToList();
    }

    // Expands an AD group recursively, returning plain user accounts (excludes computers and nested groups)
    public static List<string> GetUsersInGroup(string distinguishedName)
    {
        // Case-insensitive, so the same account reached through several nested groups is counted
        // once.
        var users = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var entry = new DirectoryEntry("LDAP://" + distinguishedName);
            ExpandGroupForUsers(entry, users, 0);
        }
        catch { }
        return users.Order().ToList();
    }

    /// <summary>
    /// This walk follows the same depth rule as ExpandGroup. It keeps user objects that are not
    /// computers, because computer objects also carry the user class.
    /// </summary>
    private static void ExpandGroupForUsers(DirectoryEntry entry, HashSet<string> users, int depth)
    {
        if (depth > 3) return;
        foreach (var member in entry.Properties["member"])
        {
            var dn = member?.ToString() ?? "";
            if (string.IsNullOrEmpty(dn)) continue;
            try
            {
                using var memberEntry = new DirectoryEntry("LDAP://" + dn);
                var classes = memberEntry.Properties["objectClass"];
                bool isUser = false, isGroup = false, isComputer = false;
                foreach (var oc in classes)
                {
                    var s = oc?.ToString() ?? "";
                    if (s == "user") isUser = true;
                    if (s == "group") isGroup = true;
                    if (s == "computer") isComputer = true;
                }
                if (isUser && !isComputer)
                {
                    // The sam is stored without a domain prefix, unlike the keys that
                    // SearchPrincipals builds.
                    var sam = memberEntry.Properties["sAMAccountName"].Value?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(sam))
                        users.Add(sam);
                }
                else if (isGroup)
                {
                    ExpandGroupForUsers(memberEntry, users, depth + 1);
                }
            }
            catch { }
        }
    }

    private static string GetNetBiosDomain(string defaultNamingContext)
    {
        // A cached value is reused only for the same naming context. The null check makes the
        // first call always query the directory.
        if (_cachedNetBiosDomain != null && _cachedNamingContext == defaultNamingContext)
            return _cachedNetBiosDomain;
        try
        {
            using var root = new DirectoryEntry("LDAP://RootDSE");
            var cfgDn = root.Properties["configurationNamingContext"].Value?.ToString();
            // Returns "" without caching, so a later call tries again.
            if (string.IsNullOrEmpty(cfgDn)) return "";
            using var searchRoot = new DirectoryEntry("LDAP://" + cfgDn);
            using var searcher = new DirectorySearcher(searchRoot)
            {
                Filter = "(&(objectClass=crossRef)(nCName=" + defaultNamingContext + "))",
                PropertiesToLoad = { "nETBIOSName" }
            };
            var result = searcher.FindOne();
            var netBios = result?.Properties["nETBIOSName"]?[0]?.ToString() ?? "";
            _cachedNamingContext = defaultNamingContext;
            _cachedNetBiosDomain = netBios;
            return netBios;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Replaces backslash, asterisk, parentheses and NUL with \ followed by two hex digits, so a
    /// value cannot change the structure of a filter. For example, "a*(b)" becomes "a\2a\28b\29".
    /// </summary>
    private static string EscapeLdapFilter(string? value)
    {
        // A null value returns "" and an empty value is returned as is.
        if (string.IsNullOrEmpty(value)) return value ?? "";
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            switch (c)
            {
                case '\\': sb.Append("\\5c"); break;
                case '*': sb.Append("\\2a"); break;
                case '(': sb.Append("\\28"); break;
                case ')': sb.Append("\\29"); break;
                case '\0': sb.Append("\\00"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }
}
