/*
 * Builds one composed program for the whole "program" collection. It finds the repository root,
 * starts three Python scripts on fixed ports, and lays local settings over the app's
 * appsettings.json. It then recreates the test database, registers the program's services plus
 * TaskJobScheduler, creates the tables and flushes Redis database 1. Its helpers run jobs by name,
 * clear tables and record folders, replace index contents, write the data file the scripts read,
 * and read back recorded calls. Dispose kills the scripts and deletes the work folder.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nest;
using SqlSugar;

namespace Valrelio.ScheduledTaskSystem.Tests;

/// <summary>
/// The program's composition with the tests' own settings: database valrelio_test (created empty), Redis database 1,
/// and its own stand-ins (Elasticsearch, HTTP services, SMTP sink) on their own ports, data file and record folders.
/// MariaDB and Redis come from stubs/start.
/// </summary>
public class ProgramFixture : IDisposable
{
    /// <summary>
    /// These are the script processes, which Dispose kills.
    /// </summary>
    private readonly List<Process> _standIns = new();
    /// <summary>
    /// DataFile, CallsDir and MailDir sit under the unique temp folder Work, and every script
    /// receives them through its environment.
    /// </summary>
    public readonly string Root, Work, DataFile, CallsDir, MailDir;
    public readonly IServiceProvider Services;
    public readonly IConfiguration Configuration;

    public ProgramFixture()
    {
        // The loop walks up parent folders until one holds the solution file.
        Root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "Valrelio.ScheduledTaskSystem.sln"))) Root = Path.GetDirectoryName(Root)!;
        Work = Directory.CreateTempSubdirectory("valrelio-tests-").FullName;
        (DataFile, CallsDir, MailDir) = (Path.Combine(Work, "data.json"), Path.Combine(Work, "calls"), Path.Combine(Work, "mail"));
        // The ports passed here must match the settings below and the Mailbox port the tests
        // insert.
        StartStandIn("elasticsearch.py", "ES_PORT", "9201");
        StartStandIn("services.py", "STUB_PORT", "5301");
        StartStandIn("smtp_sink.py", "SMTP_PORT", "2526");

        // All HTTP APIs point at one service under different path prefixes; tests fetch calls by
        // names such as datacenter, erp, google, bing and dingtalk.
        const string stub = "http://127.0.0.1:5301/";
        // The in-memory collection is added after the JSON file, so its keys override the file's.
        Configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(Root, "src/Valrelio.ScheduledTaskSystem/appsettings.json"))
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:Store"] = "Server=127.0.0.1;Port=3306;Database=valrelio_test;User ID=valrelio;Password=valrelio;",
                ["ConnectionStrings:Redis"] = "127.0.0.1:6379,defaultDatabase=1,allowAdmin=true",
                ["Elasticsearch"] = "http://127.0.0.1:9201",
                ["DataCenterApi"] = stub + "datacenter/",
                ["EasyBomApi"] = stub + "easybom/",
                ["LarkErpApi"] = stub + "erp/",
                ["GoogleIndexingBaseUri"] = stub + "google/",
                ["BingSubmissionConfig:Host"] = stub + "bing/SubmitUrlBatch",
                ["DingtalkRobot:0:WebHookUrl"] = stub + "dingtalk/robot/send?access_token=rfqdata",
                ["SiteMapConfig:Path"] = Path.Combine(Work, "sitemap"),
            }).Build();

        // This connection names no database, so it can drop and recreate valrelio_test. Wait is
        // used because a constructor cannot await.
        var server = new SqlSugarClient("Server=127.0.0.1;Port=3306;User ID=valrelio;Password=valrelio;");
        server.Ado.ExecuteCommandAsync("DROP DATABASE IF EXISTS valrelio_test; CREATE DATABASE valrelio_test DEFAULT CHARSET utf8mb4").Wait();
        // TaskJobScheduler is registered so that SchedulerTests can resolve it.
        Services = new ServiceCollection().AddLogging().AddScheduledTaskSystem(Configuration)
            .AddSingleton<TaskJobScheduler>().BuildServiceProvider();
        // The tables are created in the freshly recreated, empty database.
        Composition.InitTables(Services);
        var redis = StackExchange.Redis.ConnectionMultiplexer.Connect(Configuration.GetConnectionString("Redis")!);
        // FlushDatabase needs allowAdmin=true, which the Redis connection string sets.
        redis.GetServers()[0].FlushDatabase(1);
        Redis = redis.GetDatabase(1);
        // Elasticsearch is polled up to 100 times at 100 ms intervals, about ten seconds; setup
        // continues even if it never answers.
        for (var i = 0; i < 100 && !Es.Ping().IsValid; i++) Thread.Sleep(100);
    }

    private void StartStandIn(string script, string portVariable, string port)
    {
        // UseShellExecute must be false for the Environment values to apply, and python3 must be
        // on the PATH.
        var start = new ProcessStartInfo("python3", Path.Combine(Root, "stubs", script)) { UseShellExecute = false };
        (start.Environment[portVariable], start.Environment["STUB_DATA"], start.Environment["STUB_CALLS"], start.Environment["SMTP_DIR"])
            = (port, DataFile, CallsDir, MailDir);
        _standIns.Add(Process.Start(start)!);
    }

    public readonly StackExchange.Redis.IDatabase Redis;
    /// <summary>
    /// Each access creates a new client from the test connection string.
    /// </summary>
    public SqlSugarClient Db => new(Configuration.GetConnectionString("Store")!);
    /// <summary>
    /// The client comes from the container, so tests reach the same cluster as the jobs.
    /// </summary>
    public ElasticClient Es => Services.GetRequiredService<ElasticClient>();

    /// <summary>Runs the job as the program does: through the job table, wrapped in the TaskJob status calls.</summary>
    public async Task Run(string jobName)
    {
        Assert.True(await JobTable.RunAsync(Services, jobName), jobName + " failed: see the log");
    }

    /// <summary>Empties the tables, and the record folders.</summary>
    public async Task Clear(params Type[] tables)
    {
        // Each table is named after the CLR type and backquoted for MySQL.
        foreach (var table in tables) await Db.Ado.ExecuteCommandAsync($"DELETE FROM `{table.Name}`");
        // Deleting the folders leaves later Calls and mail reads with only the records from the
        // current test.
        foreach (var dir in new[] { CallsDir, MailDir })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>Replaces the index's documents.</summary>
    public void Index<T>(string index, params T[] documents) where T : class
    {
        Es.Indices.Delete(index);
        if (documents.Length > 0) Assert.True(Es.IndexMany(documents, index).IsValid);
    }

    /// <summary>
    /// At most 1000 documents are returned.
    /// </summary>
    public List<T> Documents<T>(string index) where T : class => Es.Search<T>(s => s.Index(index).Size(1000)).Documents.ToList();

    /// <summary>
    /// WriteData replaces the whole file, so each call must include every section the next run
    /// needs.
    /// </summary>
    public void WriteData(object data) => File.WriteAllText(DataFile, JsonSerializer.Serialize(data));

    /// <summary>The calls the HTTP stand-in recorded for one service, oldest first.</summary>
    public List<JsonElement> Calls(string service) => !Directory.Exists(CallsDir) ? new()
        : Directory.GetFiles(CallsDir, $"*-{service}.json").Order().Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement).ToList();

    public void Dispose()
    {
        _standIns.ForEach(p => p.Kill());
        Directory.Delete(Work, true);
    }
}

/// <summary>
/// The name matches the [Collection("program")] attribute on the test classes.
/// </summary>
[CollectionDefinition("program")]
public class ProgramCollection : ICollectionFixture<ProgramFixture>;
