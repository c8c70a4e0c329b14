/*
 * Tests a JavaScript service that passes its input to a Jint script as a JSON string and parses a
 * JSON string result back into the output type. Each test builds its own container, either through
 * the Service helper or by hand. That lets engine configuration, callbacks and globals be checked
 * per pair, per key and per scope. The cases cover engine sharing, Evaluate's completion value
 * against Execute's named global, chained setup calls, scripts read from files, a null answer, and
 * the error when no output comes back.
 */
using System;
using System.IO;
using Jint;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Galvaza.Shared.JavaScript.Tests;

public class Data
{
    /// <summary>
    /// Starts at -1 so a freshly constructed Data can be told apart from one parsed out of script
    /// output.
    /// </summary>
    public int Value { get; set; } = -1;
}

public class JavaScriptServiceTests
{
    /// <summary>
    /// Each call builds a new container and scope, so no test sees another test's callbacks or
    /// globals; configureEngine goes to the unkeyed registration.
    /// </summary>
    private static IJavaScriptService<Data, Data> Service(Action<Engine>? configureEngine = null) =>
        new ServiceCollection().AddLogging().AddJavaScriptService<Data, Data>(configureEngine: configureEngine)
            .BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IJavaScriptService<Data, Data>>();

    [Fact]
    public void UnkeyedRegistrationHandsTheConfiguredEngineToScripts()
    {
        var service = Service(engine => engine.SetValue("factor", 3));

        // Input 2 times the configured factor 3 gives 6.
        Assert.Equal(6, service.Evaluate(new Data { Value = 2 }, "JSON.stringify({ Value: JSON.parse(input).Value * factor })").Value);

        // A second unkeyed pair keeps its own Engine; the first pair's configuration stays.
        var scope = new ServiceCollection().AddLogging()
            .AddJavaScriptService<Data, Data>(configureEngine: engine => engine.SetValue("factor", 3))
            .AddJavaScriptService<int, Data>(configureEngine: engine => engine.SetValue("factor", 5))
            .BuildServiceProvider().CreateScope().ServiceProvider;
        const string script = "JSON.stringify({ Value: factor })";
        // Both pairs set the same global name, yet each reads only its own factor: 3 for Data here
        // and 5 for int below.
        Assert.Equal(3, scope.GetRequiredService<IJavaScriptService<Data, Data>>().Evaluate(new Data(), script).Value);
        Assert.Equal(5, scope.GetRequiredService<IJavaScriptService<int, Data>>().Evaluate(1, script).Value);
    }

    [Fact]
    public void KeyedServicesShareOneEnginePerKeyAndScope()
    {
        var provider = new ServiceCollection().AddLogging()
            .AddJavaScriptService<Data, Data>("key", engine => engine.SetValue("factor", 3))
            .AddJavaScriptService<int, Data>("key", engine => engine.SetValue("factor", 3))
            .BuildServiceProvider();
        // Both keyed pairs use "key", so within one scope they share an engine and a global set
        // through one service shows up in the other.
        var first = provider.CreateScope().ServiceProvider;
        first.GetRequiredKeyedService<IJavaScriptService<Data, Data>>("key").SetGlobalValue("shared", 4);
        const string script = "JSON.stringify({ Value: factor * (typeof shared === 'undefined' ? 0 : shared) })";

        // Factor 3 times shared 4 gives 12, read through the int service rather than the one that
        // set shared.
        Assert.Equal(12, first.GetRequiredKeyedService<IJavaScriptService<int, Data>>("key").Evaluate(1, script).Value);
        // A new scope gets its own engine without shared, so the script falls back to 0.
        Assert.Equal(0, provider.CreateScope().ServiceProvider
            .GetRequiredKeyedService<IJavaScriptService<Data, Data>>("key").Evaluate(new Data(), script).Value);
    }

    [Fact]
    public void EvaluateHandsInputAsJsonStringAndReturnsTheCompletionValue()
    {
        // The script returns input unchanged, which parses to 7 only if input arrives as a string
        // of JSON.
        Assert.Equal(7, Service().Evaluate(new Data { Value = 7 }, "typeof input === 'string' ? input : '{}'").Value);
    }

    [Fact]
    public void ExecuteReturnsTheNamedGlobalAndIgnoresTheCompletionValue()
    {
        // The trailing literal would parse to Value 1; Execute must skip it and read result
        // instead, giving 4 * 2 = 8.
        const string script = "var result = JSON.stringify({ Value: JSON.parse(input).Value * 2 }); '{\"Value\":1}'";

        Assert.Equal(8, Service().Execute(new Data { Value = 4 }, script, "result").Value);
    }

    [Fact]
    public void RegisteredCallbackChainsAndStaysForLaterCalls()
    {
        var service = Service();

        Assert.Same(service, service.RegisterCallback("twice", new Func<int, int>(x => x * 2)));
        // An unrelated call in between shows the callback is still there for later evaluations.
        service.Evaluate(new Data(), "'{}'");
        Assert.Equal(10, service.Evaluate(new Data { Value = 5 }, "JSON.stringify({ Value: twice(JSON.parse(input).Value) })").Value);
    }

    [Fact]
    public void GlobalValueChainsAndStaysForLaterCalls()
    {
        var service = Service();

        Assert.Same(service, service.SetGlobalValue("offset", 9));
        // As with callbacks, the global must outlive an unrelated call: 1 + 9 gives 10.
        service.Evaluate(new Data(), "'{}'");
        Assert.Equal(10, service.Evaluate(new Data { Value = 1 }, "JSON.stringify({ Value: JSON.parse(input).Value + offset })").Value);
    }

    [Fact]
    public void EvaluateFileAndExecuteFileReadTheScriptFromAFile()
    {
        var service = Service();
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "var result = JSON.stringify({ Value: JSON.parse(input).Value + 1 }); result");

            // The file's completion value is result itself, so both calls read the same value: 2 +
            // 1 and 3 + 1.
            Assert.Equal(3, service.EvaluateFile(new Data { Value = 2 }, file).Value);
            Assert.Equal(4, service.ExecuteFile(new Data { Value = 3 }, file, "result").Value);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void NullAnswerGivesNewOutput()
    {
        // A JSON null answer gives a new Data with its default -1, not the input's 5.
        Assert.Equal(-1, Service().Evaluate(new Data { Value = 5 }, "null").Value);
    }

    [Theory]
    [InlineData("''")]
    [InlineData("var nothing = 1;")]
    [InlineData("var other = '{}';", "neverSet")]
    public void NoOutputThrows(string script, string? field = null)
    {
        // An empty string, a script with no value, and a global that is never set all count as no
        // output.
        var error = Assert.Throws<InvalidOperationException>(() =>
            field is null ? Service().Evaluate(new Data(), script) : Service().Execute(new Data(), script, field));
        Assert.Equal("JavaScript execution failed or returned no output.", error.Message);
    }
}
