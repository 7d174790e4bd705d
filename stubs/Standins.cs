// Stand-ins for the three services SAPATCApiInvoke calls and that can't be reached here, on one
// port of 127.0.0.1: GitHub's commits API (answered from local git repositories), a plain
// stand-in for the SAP system's ADT calls for ATC (findings from a JSON file), and SendGrid's
// mail send (each message written to an outbox folder).
// Start: dotnet run --project stubs -- --repos DIR --findings FILE --outbox DIR [--port 8765]
using System.Diagnostics;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var options = new Dictionary<string, string> { ["--port"] = "8765" };
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
var sessions = new Dictionary<string, string>();           // session cookie -> CSRF token
var worklists = new Dictionary<string, List<string>>();    // worklist id -> checked programs
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{options["--port"]}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{options["--port"]}/");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var response = context.Response;
    string path = request.Url.AbsolutePath, body = new StreamReader(request.InputStream).ReadToEnd();
    var (status, text) = (404, "");
    Match commit = Regex.Match(path, "^/api/v3/repos/([^/]+)/([^/]+)/commits/(.+)$");
    if (commit.Success)
    {
        response.ContentType = "application/json";
        (status, text) = request.Headers["Authorization"] == null ? (401, "") : GitCommit(commit.Groups[1].Value, commit.Groups[2].Value, commit.Groups[3].Value);
    }
    else if (path == "/v3/mail/send" && request.HttpMethod == "POST")
    {
        // Any Bearer key passes and the body is stored unchecked, while SendGrid rejects an
        // unknown key and answers a malformed message with 400.
        if (request.Headers["Authorization"]?.StartsWith("Bearer ") != true) status = 401;
        else
        {
            File.WriteAllText(Path.Combine(options["--outbox"], $"{DateTime.UtcNow.Ticks}-{Guid.NewGuid():N}.json"), body);
            status = 202;
        }
    }
    else if (path == "/sap/bc/adt/discovery")
    {
        if (request.Headers["Authorization"]?.StartsWith("Basic ") != true || request.Headers["x-csrf-token"] != "Fetch") status = 401;
        else
        {
            string cookie = Guid.NewGuid().ToString("N"), token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            sessions[cookie] = token;
            response.Headers["x-csrf-token"] = token;
            response.Headers.Add("Set-Cookie", $"SAP_SESSIONID={cookie}; path=/");
            status = 200;
        }
    }
    else if (path.StartsWith("/sap/") && request.HttpMethod == "POST" && !ValidToken())
        (status, text) = (403, "CSRF token validation failed");
    else if (path == "/sap/bc/adt/atc/worklists" && request.HttpMethod == "POST")
    {
        string id = Guid.NewGuid().ToString("N").ToUpper();
        worklists[id] = new List<string>();
        response.Headers["Location"] = "/sap/bc/adt/atc/worklists/" + id;
        status = 201;
    }
    else if (path == "/sap/bc/adt/atc/runs" && worklists.TryGetValue(request.QueryString["worklistId"] ?? "", out var checkedPrograms))
    {
        checkedPrograms.AddRange(Regex.Matches(body, "adtcore:uri=\"/sap/bc/adt/programs/programs/([^/\"]+)/source/main\"").Select(m => m.Groups[1].Value));
        status = 200;
    }
    else if (path.StartsWith("/sap/bc/adt/atc/worklists/") && worklists.TryGetValue(path[26..], out var programs))
        (status, text) = (200, Worklist(programs));
    response.StatusCode = status;
    byte[] bytes = Encoding.UTF8.GetBytes(text);
    response.OutputStream.Write(bytes);
    response.Close();

    bool ValidToken()
    {
        string cookie = Regex.Match(request.Headers["Cookie"] ?? "", "SAP_SESSIONID=([^;]+)").Groups[1].Value;
        return sessions.TryGetValue(cookie, out var token) && token == request.Headers["x-csrf-token"];
    }
}

// The commit that reference names in the git repository DIR/owner/repo, as GitHub's JSON.
(int, string) GitCommit(string owner, string repo, string reference)
{
    string repository = Path.Combine(options["--repos"], owner, repo);
    if (!Directory.Exists(repository)) return (404, "");
    var (exitCode, sha) = Git(repository, "rev-parse", "--verify", "--quiet", reference + "^{commit}");
    if (exitCode != 0) return (404, "");
    sha = sha.Trim();
    // Without rename detection, a moved file shows as one removed and one added entry, where
    // GitHub reports a single renamed entry. The reply also carries only the sha, the message and
    // each file's name and status.
    var files = Git(repository, "diff-tree", "--no-commit-id", "--root", "-r", "--name-status", sha).Output
        .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('\t'))
        .Select(parts => new { filename = parts[^1], status = parts[0] == "A" ? "added" : parts[0] == "D" ? "removed" : "modified" });
    return (200, JsonSerializer.Serialize(new { sha, commit = new { message = Git(repository, "log", "-1", "--format=%B", sha).Output.Trim() }, files }));
}

(int ExitCode, string Output) Git(string repository, params string[] arguments)
{
    var start = new ProcessStartInfo("git") { RedirectStandardOutput = true };
    foreach (string argument in new[] { "-C", repository }.Concat(arguments)) start.ArgumentList.Add(argument);
    using var git = Process.Start(start);
    string output = git.StandardOutput.ReadToEnd();
    git.WaitForExit();
    return (git.ExitCode, output);
}

// The worklist as ATC returns it: the findings file's entries for each checked program.
string Worklist(List<string> programs)
{
    var findings = JsonSerializer.Deserialize<Dictionary<string, List<JsonElement>>>(File.ReadAllText(options["--findings"]));
    var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><atcworklist:worklist xmlns:atcworklist=\"http://www.sap.com/adt/atc/worklist\"><atcworklist:objects>");
    foreach (string program in programs)
    {
        xml.Append($"<atcobject:object xmlns:atcobject=\"http://www.sap.com/adt/atc/object\" adtcore:name=\"{program}\" xmlns:adtcore=\"http://www.sap.com/adt/core\"><atcobject:findings>");
        foreach (var finding in findings.GetValueOrDefault(program) ?? new List<JsonElement>())
        {
            string Escaped(string name) => SecurityElement.Escape(finding.GetProperty(name).ToString());
            xml.Append($"<atcfinding:finding xmlns:atcfinding=\"http://www.sap.com/adt/atc/finding\" adtcore:uri=\"/sap/bc/adt/atc/findings/itemid/{Guid.NewGuid():N}\"")
               .Append($" atcfinding:location=\"/sap/bc/adt/programs/programs/{program.ToLower()}/source/main#start={Escaped("line")},0\"")
               .Append($" atcfinding:priority=\"{Escaped("priority")}\" atcfinding:checkTitle=\"{Escaped("checkTitle")}\"")
               .Append($" atcfinding:messageId=\"{Escaped("messageId")}\" atcfinding:messageTitle=\"{Escaped("messageTitle")}\"/>");
        }
        xml.Append("</atcobject:findings></atcobject:object>");
    }
    return xml.Append("</atcworklist:objects></atcworklist:worklist>").ToString();
}
