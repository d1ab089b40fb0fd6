/*
 * Tests pieces wired at server start: the web-category API key provider chosen per host
 * environment, the document version value, data-protection key storage in the data folder, and
 * Application Insights sampling. The sampling test runs a real TestServer with CountingStartup.
 * That class wraps Startup and registers itself as the telemetry channel, so every item that gets
 * through the processor chain lands in a static queue. HostEnvironment.Type,
 * CountingStartup.Received and CountingStartup.Client are static, so a test that changes them
 * resets or clears them.
 */
using System.Collections.Concurrent;
using System.Xml.Linq;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Server.Tests;

public class StartupPartsTests
{
    [Fact]
    public async Task The_cloud_key_provider_reads_the_key_again_after_a_settings_change()
    {
        // This static value decides which key provider the container registers. The finally block
        // sets it back so later tests get the on-premises provider.
        HostEnvironment.Type = HostEnvironmentType.Cloud;
        try
        {
            using var container = TestContainer.Create();
            var provider = container.GetRequiredService<IWebCatApiKeyProvider>();
            Assert.IsType<CloudWebCatApiKeyProvider>(provider);
            // The settings hold no key yet, so the provider returns null.
            Assert.Null(await provider.GetApiKeyAsync());

            using (var updater = await container.GetRequiredService<GlobalAppSettings>().GetUpdaterAsync())
            {
                updater.Set("automaticCategoryAssignment.apiKey", "key-1");
                await updater.CommitAsync();
            }

            // The same provider instance must now return the new key, so it cannot keep the
            // earlier null.
            Assert.Equal("key-1", await provider.GetApiKeyAsync());
        }
        finally
        {
            HostEnvironment.Type = HostEnvironmentType.OnPremises;
        }
    }

    [Fact]
    public async Task The_hashed_key_provider_gives_no_key_without_a_license()
    {
        using var container = TestContainer.Create();
        var provider = container.GetRequiredService<IWebCatApiKeyProvider>();
        // Outside the cloud environment the hashed provider is registered, and with no license it
        // returns no key.
        Assert.IsType<HashedWebCatApiKeyProvider>(provider);
        Assert.Null(await provider.GetApiKeyAsync());
    }

    [Fact]
    public async Task The_document_version_signs_the_day_the_document_was_first_written()
    {
        using var container = TestContainer.Create();
        var documents = container.GetRequiredService<DocumentDatabase>();
        // Before start, the document the version comes from does not exist, so the version is
        // null.
        Assert.Null(await new DocumentVersionProvider(documents).GetVersionAsync());

        await container.GetRequiredService<StartupServiceController>().StartAllServicesAsync(default);
        var version = await new DocumentVersionProvider(documents).GetVersionAsync();
        // Overwriting the document after start must leave the version unchanged, because the
        // version is tied to the first write.
        await documents.SaveAsync(DefaultWebCatApiKeyStartupService.DocumentName, "2", new { });

        Assert.Equal(version, await new DocumentVersionProvider(documents).GetVersionAsync());
        // The version is two base64 parts joined by '.'. The first decodes to an Int32 equal to
        // today's UTC DateOnly.DayNumber, and the second decodes to 32 bytes.
        var parts = version!.Split('.');
        Assert.Equal(DateOnly.FromDateTime(DateTime.UtcNow).DayNumber, BitConverter.ToInt32(Convert.FromBase64String(parts[0])));
        Assert.Equal(32, Convert.FromBase64String(parts[1]).Length);
    }

    [Fact]
    public void Protected_data_is_read_back_after_a_restart_on_the_same_data_folder()
    {
        var dataDir = Directory.CreateTempSubdirectory("server-tests").FullName;
        // Each CreateProtector call builds a separate service provider. The second one can
        // unprotect only if the key was written to the data folder, and exactly one key file is
        // expected there.
        var protectedText = CreateProtector(dataDir).Protect("text");

        Assert.Equal("text", CreateProtector(dataDir).Unprotect(protectedText));
        Assert.Single(Directory.GetFiles(Path.Combine(dataDir, "DataProtection-Keys"), "*.xml"));
    }

    [Fact]
    public void Keys_are_stored_one_file_each_and_unparsable_files_are_deleted_but_locked_ones_kept()
    {
        var dataDir = Directory.CreateTempSubdirectory("server-tests").FullName;
        // The repository finds its folder through the settings snapshot for dataDir. It writes
        // each element to its own file, named after the friendly name, under DataProtection-Keys.
        var repository = new DataProtectionKeyRepository(new GlobalAppSettings(dataDir).GetSnapshot(), NullLoggerFactory.Instance);
        repository.StoreElement(new XElement("key", "1"), "key-1");
        repository.StoreElement(new XElement("key", "2"), "key-2");
        var badFile = Path.Combine(dataDir, "DataProtection-Keys", "bad.xml");
        // A file that is not XML is deleted during the next GetAllElements call instead of making
        // the read fail.
        File.WriteAllText(badFile, "not xml");

        Assert.Equal(["1", "2"], repository.GetAllElements().Select(a => a.Value).Order());
        Assert.False(File.Exists(badFile));
        var lockedFile = Path.Combine(dataDir, "DataProtection-Keys", "key-1.xml");
        // FileShare.None keeps key-1.xml from being read while this handle is open. The repository
        // skips that file but keeps it, and the key is listed again once the handle closes.
        using (File.Open(lockedFile, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.Equal(["2"], repository.GetAllElements().Select(a => a.Value));
        }
        Assert.Equal(["1", "2"], repository.GetAllElements().Select(a => a.Value).Order());
        // A friendly name that leaves the key folder, such as "../key", is refused with
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), "../key"));
    }

    [Fact]
    public void A_sampling_percentage_in_the_settings_samples_all_but_the_excluded_types_at_start()
    {
        // CountingStartup replaces the telemetry channel, so tracked items are queued in memory
        // and not sent to these endpoints.
        const string connectionString = "\"connectionString\":\"InstrumentationKey=00000000-0000-0000-0000-000000000001;IngestionEndpoint=http://127.0.0.1:9/;LiveEndpoint=http://127.0.0.1:9/\"";

        // With 25 percent sampling and Event and Exception excluded, all 400 of each arrive. About
        // 100 requests are expected (400 × 25 %), and the range 40 to 180 allows for sampling
        // variance.
        var (log, received) = StartAndSendTelemetry("{\"appInsights\":{" + connectionString + ",\"sampling\":{\"Percentage\":25,\"ExcludedTypes\":[\"Event\",\"Exception\"]}}}");
        Assert.Contains("Sampling enabled", log);
        Assert.Equal(400, received[typeof(EventTelemetry)]);
        Assert.Equal(400, received[typeof(ExceptionTelemetry)]);
        Assert.InRange(received[typeof(RequestTelemetry)], 40, 180);

        (log, received) = StartAndSendTelemetry("{\"appInsights\":{" + connectionString + "}}");
        Assert.DoesNotContain("Sampling enabled", log);
        Assert.Equal(400, received[typeof(RequestTelemetry)]);
    }

    [Fact]
    public void Excluded_categories_and_severities_are_kept_in_full_and_others_keep_their_percentage()
    {
        var forwarded = new List<ITelemetry>();
        // The excluded category prefix and the Error severity are the two exclusion rules.
        // CollectingProcessor records whatever this processor passes on.
        var processor = new ExtendedSamplingTelemetryProcessor(new CollectingProcessor(forwarded), ["Oblatix.ManicTime"], SeverityLevel.Error);
        var error = new TraceTelemetry("error", SeverityLevel.Error);
        // This category differs in case from the prefix, yet the test expects it to match, so the
        // category match ignores case.
        var category = new TraceTelemetry("info", SeverityLevel.Information) { Properties = { ["CategoryName"] = "oblatix.manictime.Server" } };
        var other = new TraceTelemetry("info", SeverityLevel.Information) { Properties = { ["CategoryName"] = "Microsoft.AspNetCore" } };

        foreach (var item in new ITelemetry[] { error, category, other })
        {
            processor.Process(item);
        }

        // Items that hit an exclusion get SamplingPercentage 100, and the other item keeps null.
        // All three are passed on to the next processor.
        Assert.Equal([100, 100, (double?)null], new[] { error, category, other }.Select(a => ((ISupportSampling)a).SamplingPercentage));
        Assert.Equal(3, forwarded.Count);
    }

    /// <summary>
    /// Builds only Startup's service registrations, plus logging and the settings snapshot for
    /// dataDir. Data protection then takes its key folder from dataDir without a running server.
    /// </summary>
    private static IDataProtector CreateProtector(string dataDir)
    {
        var services = new ServiceCollection();
        new Startup(new ConfigurationBuilder().Build()).ConfigureServices(services);
        services.AddLogging();
        services.AddSingleton(new GlobalAppSettings(dataDir).GetSnapshot());
        return services.BuildServiceProvider().GetRequiredService<IDataProtectionProvider>().CreateProtector("tests");
    }

    /// <summary>
    /// Starts the server on the settings, sends 400 events, exceptions and requests through its
    /// client and counts those of them that reach its channel, by type.
    /// </summary>
    private static (string Log, Dictionary<Type, int> Received) StartAndSendTelemetry(string settingsJson)
    {
        // A fresh folder per call means each run reads its own settings.json and writes its own
        // Server.log.
        var dataDir = Directory.CreateTempSubdirectory("server-tests").FullName;
        File.WriteAllText(Path.Combine(dataDir, "settings.json"), settingsJson);
        // Keeps the exact instances sent, so telemetry the server produces by itself is not
        // counted.
        var sent = Enumerable.Range(0, 400)
            .SelectMany(_ => new ITelemetry[] { new EventTelemetry("event"), new ExceptionTelemetry(new InvalidOperationException()), new RequestTelemetry { Name = "request" } })
            .ToHashSet();
        // The queue is static, so it is cleared before each run.
        CountingStartup.Received.Clear();
        // Initialize is given CountingStartup in place of the usual startup type. Items are
        // tracked while the server runs, and the server is disposed before anything is counted.
        using (new TestServer(dataDir, (controller, arguments) => controller.Initialize<CountingStartup>(arguments, [], start: true)))
        {
            foreach (var item in sent)
            {
                CountingStartup.Client.Track(item);
            }
        }

        // Counts only the received items that are in sent, grouped by concrete type.
        var received = CountingStartup.Received.Where(sent.Contains).GroupBy(a => a.GetType()).ToDictionary(a => a.Key, a => a.Count());
        return (File.ReadAllText(Path.Combine(dataDir, "Logs", "Server.log")), received);
    }

    /// <summary>
    /// The server's start, with a channel that keeps what reaches it in place of the one that sends.
    /// </summary>
    private sealed class CountingStartup(IConfiguration configuration) : ITelemetryChannel
    {
        /// <summary>
        /// Every registration and pipeline step is delegated to this real Startup.
        /// </summary>
        private readonly Startup _startup = new(configuration);

        public static ConcurrentQueue<ITelemetry> Received { get; } = new();

        /// <summary>
        /// Set in Configure once the app's services exist. It is static so the test can track items
        /// through the server's own client.
        /// </summary>
        public static TelemetryClient Client { get; private set; }

        public bool? DeveloperMode { get; set; }

        public string EndpointAddress { get; set; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Registered before Startup adds its own services, so this instance is the channel the
            // test relies on.
            services.AddSingleton<ITelemetryChannel>(this);
            _startup.ConfigureServices(services);
        }

        public void Configure(IApplicationBuilder app)
        {
            _startup.Configure(app);
            Client = app.ApplicationServices.GetRequiredService<TelemetryClient>();
        }

        /// <summary>
        /// Stores each item that passed the processors instead of sending it.
        /// </summary>
        public void Send(ITelemetry item) => Received.Enqueue(item);

        public void Flush()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Last processor in the chain. It records whatever the processor under test passes on.
    /// </summary>
    private sealed class CollectingProcessor(List<ITelemetry> items) : ITelemetryProcessor
    {
        public void Process(ITelemetry item) => items.Add(item);
    }
}
