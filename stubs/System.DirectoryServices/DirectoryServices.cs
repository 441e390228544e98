// Stand-in for Windows' ADSI (System.DirectoryServices) on other systems: only the members that
// AdService calls. It does the LDAP work through System.DirectoryServices.Protocols, with a simple
// bind to AD_SERVER (host[:port]) as AD_USER with AD_PASSWORD, taken from the environment.
using System.DirectoryServices.Protocols;
using System.Net;

namespace System.DirectoryServices;

public class PropertyValueCollection : List<object>
{
    public object? Value => Count switch { 0 => null, 1 => this[0], _ => ToArray() };
}

public class PropertyCollection : Dictionary<string, PropertyValueCollection>
{
    internal PropertyCollection(SearchResultEntry entry) : base(StringComparer.OrdinalIgnoreCase)
    {
        foreach (DirectoryAttribute attribute in entry.Attributes.Values)
        {
            var values = new PropertyValueCollection();
            // The indexer hands back a string, or the bytes of a value that is not text.
            for (var i = 0; i < attribute.Count; i++) values.Add(attribute[i]);
            Add(attribute.Name, values);
        }
    }

    public new PropertyValueCollection this[string name] => TryGetValue(name, out var values) ? values : new();
}

public class SearchResult
{
    internal SearchResult(SearchResultEntry entry) => Properties = new PropertyCollection(entry);

    public PropertyCollection Properties { get; }
}

public class SearchResultCollection(IEnumerable<SearchResult> results) : List<SearchResult>(results), IDisposable
{
    public void Dispose() { }
}

public class DirectoryEntry(string path) : IDisposable
{
    private PropertyCollection? _properties;

    internal string Dn => path == "LDAP://RootDSE" ? "" : path["LDAP://".Length..];

    public PropertyCollection Properties =>
        _properties ??= new PropertyCollection(Ldap.Search(Dn, "(objectClass=*)", SearchScope.Base, 0, []).Single());

    public void Dispose() { }
}

public class DirectorySearcher(DirectoryEntry searchRoot) : IDisposable
{
    public string Filter { get; set; } = "(objectClass=*)";
    public int SizeLimit { get; set; }
    public List<string> PropertiesToLoad { get; } = [];

    public SearchResult? FindOne() => Find(1).FirstOrDefault();

    public SearchResultCollection FindAll() => Find(SizeLimit);

    private SearchResultCollection Find(int sizeLimit) =>
        new(Ldap.Search(searchRoot.Dn, Filter, SearchScope.Subtree, sizeLimit, PropertiesToLoad)
            .Select(entry => new SearchResult(entry)));

    public void Dispose() { }
}

internal static class Ldap
{
    private static readonly LdapConnection Connection = Connect();

    private static LdapConnection Connect()
    {
        var server = Environment.GetEnvironmentVariable("AD_SERVER")!.Split(':');
        var connection = new LdapConnection(
            new LdapDirectoryIdentifier(server[0], server.Length > 1 ? int.Parse(server[1]) : 389),
            new NetworkCredential(Environment.GetEnvironmentVariable("AD_USER"), Environment.GetEnvironmentVariable("AD_PASSWORD")),
            AuthType.Basic);
        connection.SessionOptions.ProtocolVersion = 3;
        // Referrals, such as the one AD sends for the schema partition, are skipped.
        connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
        return connection;
    }

    internal static IEnumerable<SearchResultEntry> Search(string dn, string filter, SearchScope scope, int sizeLimit, List<string> attributes)
    {
        var request = new SearchRequest(dn, filter, scope, [.. attributes]) { SizeLimit = sizeLimit };
        SearchResponse response;
        try
        {
            response = (SearchResponse)Connection.SendRequest(request);
        }
        catch (DirectoryOperationException e) when (e.Response is SearchResponse { ResultCode: ResultCode.SizeLimitExceeded } partial)
        {
            // As ADSI does, the entries read before the size limit are handed back.
            response = partial;
        }
        return response.Entries.Cast<SearchResultEntry>();
    }
}
