using System.Diagnostics;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// Starts the stand-ins on the port App.config names, over inputs in a temporary folder: a git
/// repository with the branch Dev, a findings file and an outbox.
/// </summary>
public sealed class StandinsFixture : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("atc-tests").FullName;
    /// <summary>
    /// Reads every add element of the built program's config as a key and value pair; a repeated
    /// key would make ToDictionary throw.
    /// </summary>
    public readonly Dictionary<string, string> Settings = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "SAPATCApiInvoke.dll.config"))
        .Descendants("add").ToDictionary(add => (string)add.Attribute("key"), add => (string)add.Attribute("value"));
    public string Repository => Path.Combine(Folder, "repos", Settings["owner"], Settings["repo"]);
    public string Address => "http://127.0.0.1:" + new Uri(Settings["githubBaseAddress"]).Port;
    private readonly Process standins;

    public StandinsFixture()
    {
        Directory.CreateDirectory(Path.Combine(Repository, "abap", "programs"));
        Directory.CreateDirectory(Path.Combine(Folder, "outbox"));
        // -b names the first branch after the branch setting, so every commit Check makes lands on
        // it.
        ProgramTests.Run("git", "-C", Repository, "init", "-q", "-b", Settings["branch"]);
        standins = ProgramTests.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "Standins.dll"), "--port", new Uri(Address).Port.ToString(),
            "--repos", Path.Combine(Folder, "repos"), "--findings", Path.Combine(Folder, "findings.json"), "--outbox", Path.Combine(Folder, "outbox"));
        Assert.NotNull(standins.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        standins.Kill();
        Directory.Delete(Folder, true);
    }
}

/// <summary>Runs the built program as the pipeline does: as a process, against the stand-ins.</summary>
public class ProgramTests : IClassFixture<StandinsFixture>
{
    private readonly StandinsFixture standins;

    public ProgramTests(StandinsFixture standins) => this.standins = standins;

    /// <summary>
    /// Output is redirected, so the caller must read it. Run reads it to the end before waiting,
    /// because a full pipe would otherwise keep the child from exiting.
    /// </summary>
    public static Process Start(string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start);
    }

    public static (int ExitCode, string Output) Run(string file, params string[] arguments)
    {
        using var process = Start(file, arguments);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static (int ExitCode, string Output) RunProgram(params string[] arguments) =>
        Run("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "SAPATCApiInvoke.dll") }.Concat(arguments).ToArray());

    /// <summary>Commits abap/programs/{program} on Dev, then runs the program over the findings.</summary>
    private (int ExitCode, string Report, List<JsonElement> Mails) Check(string program, string findings, string taskType = "ATC", string sapAddress = null)
    {
        // Each program name must be new, since writing the same file again leaves nothing to
        // commit. For ZPASS the file holds REPORT zpass..
        File.WriteAllText(Path.Combine(standins.Repository, "abap", "programs", program), "REPORT " + program.ToLower() + ".");
        Run("git", "-C", standins.Repository, "add", ".");
        // The identity is given per command, so the commit works where git has no user configured.
        Run("git", "-C", standins.Repository, "-c", "user.name=Tests", "-c", "user.email=tests@mail.example", "commit", "-q", "-m", program);
        File.WriteAllText(Path.Combine(standins.Folder, "findings.json"), findings);
        string outbox = Path.Combine(standins.Folder, "outbox");
        // Emptied so that only this run's mails are counted.
        foreach (string mail in Directory.GetFiles(outbox)) File.Delete(mail);
        string report = Directory.CreateDirectory(Path.Combine(standins.Folder, "report-" + program)).FullName;
        // Arguments go in the order Main expects: SAP address, report folder, task type, token.
        int exitCode = RunProgram(sapAddress ?? standins.Address, report, taskType, "github-token").ExitCode;
        return (exitCode, report, Directory.GetFiles(outbox).Select(mail => JsonDocument.Parse(File.ReadAllText(mail)).RootElement).ToList());
    }

    [Fact]
    public void PassingCheckWritesTheReportAndMailsThePullRequestNote()
    {
        var (exitCode, report, mails) = Check("ZPASS", """
            {"ZPASS": [{"checkTitle": "Performance", "messageId": "PERF1", "messageTitle": "SELECT in loop", "priority": 2, "line": 12},
                       {"checkTitle": "Naming", "messageId": "NAME3", "messageTitle": "Name too short", "priority": 3, "line": 4}]}
            """);

        Assert.Equal(0, exitCode);
        string table = File.ReadAllText(Path.Combine(report, "ATC.md"));
        var rows = XElement.Parse(table).Elements("tr").Select(row => row.Elements().Select(cell => cell.Value).ToList()).ToList();
        Assert.Equal(new[] { "atcObjectName", "atcFindingLink", "checkTitle", "messageId", "messageTitle", "priority" }, rows[0]);
        Assert.Equal(new[] { "ZPASS", "Performance", "PERF1", "SELECT in loop", "2" }, rows[1].Where((cell, index) => index != 1));
        Assert.Equal(new[] { "ZPASS", "Naming", "NAME3", "Name too short", "3" }, rows[2].Where((cell, index) => index != 1));
        Assert.Equal(3, rows.Count);
        Assert.Contains(table, File.ReadAllText(Path.Combine(report, "ATC.html")));
        var mail = Assert.Single(mails);
        Assert.Equal("Raise Pull Request", mail.GetProperty("personalizations")[0].GetProperty("subject").GetString());
        Assert.Equal(standins.Settings["PRReceiverDL"], mail.GetProperty("personalizations")[0].GetProperty("to")[0].GetProperty("email").GetString());
        Assert.Contains("raise pull request to Master", mail.GetProperty("content")[0].GetProperty("value").GetString());
    }

    [Fact]
    public void PriorityOneFindingMailsTheReportAndFailsTheRun()
    {
        var (exitCode, report, mails) = Check("ZFAIL", """
            {"ZFAIL": [{"checkTitle": "Security", "messageId": "SEC1", "messageTitle": "Injection — \"dynamic\" <WHERE>", "priority": 1, "line": 7}]}
            """);

        Assert.NotEqual(0, exitCode);
        var mail = Assert.Single(mails);
        Assert.Contains("ZFAIL", mail.GetProperty("content")[0].GetProperty("value").GetString());
        // The attachment, once base64 decoded, must match ATC.html byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(report, "ATC.html")),
            Convert.FromBase64String(mail.GetProperty("attachments")[0].GetProperty("content").GetString()));

        // One finding's priority is not a number; the run must still end non-zero and send no
        // mail.
        var (unreadExitCode, _, unreadMails) = Check("ZUNREAD", """
            {"ZUNREAD": [{"checkTitle": "Naming", "messageId": "NAME3", "messageTitle": "Name too short", "priority": "high", "line": 4},
                         {"checkTitle": "Security", "messageId": "SEC1", "messageTitle": "Injection", "priority": 1, "line": 7}]}
            """);
        Assert.NotEqual(0, unreadExitCode);
        Assert.Empty(unreadMails);
    }

    [Fact]
    public void MistakesEndNonZeroWithNothingMailed()
    {
        // Three arguments are one short, so Main prints the usage and returns 1.
        var (exitCode, output) = RunProgram(standins.Address, standins.Folder, "ATC");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("Usage", output);

        var (unknownTaskExitCode, _, mails) = Check("ZTASK", "{}", "XYZ");
        Assert.NotEqual(0, unknownTaskExitCode);
        Assert.Empty(mails);

        var (sapErrorExitCode, _, sapErrorMails) = Check("ZERROR", "{}", sapAddress: standins.Address + "/no-sap");
        Assert.NotEqual(0, sapErrorExitCode);
        Assert.Empty(sapErrorMails);
    }
}
