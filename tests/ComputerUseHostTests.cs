using System.Text.Json;

namespace Soldetix.EndUserInstaller.Tests;

/// <summary>
/// This test belongs to this collection because it swaps Console.In and Console.Out, which are
/// shared by the whole process.
/// </summary>
[Collection("environment")]
public class ComputerUseHostTests
{
    [Fact]
    public void Answers_every_line_with_its_id_and_returns_at_end_of_input()
    {
        var input = new StringReader(string.Join('\n',
            "not json",
            """{ "id": 7, "action": "dance" }""",
            """{ "id": "c1", "action": "click", "x": 10 }""",
            """{ "id": "c2", "action": "click", "x": 10, "y": 20, "button": "middle" }""",
            """{ "id": "t1", "action": "type" }""",
            """{ "id": "s1", "action": "screenshot" }""",
            """[1, 2]"""));
        var output = new StringWriter();
        // The old streams are put back in finally, so a Run that throws still leaves later tests
        // writing to the real console.
        var (stdin, stdout) = (Console.In, Console.Out);
        Console.SetIn(input);
        Console.SetOut(output);
        try { ComputerUseHost.Run(); }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }

        var answers = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        Assert.Equal(7, answers.Length);
        // A line that is not JSON has no id to echo, so its answer carries a null id.
        Assert.Equal(JsonValueKind.Null, answers[0].GetProperty("id").ValueKind);
        Assert.Equal(7, answers[1].GetProperty("id").GetInt32());
        Assert.Equal(["c1", "c2", "t1", "s1"], answers[2..6].Select(answer => answer.GetProperty("id").GetString()));
        Assert.Contains("dance", answers[1].GetProperty("error").GetString());
        Assert.Contains("\"y\"", answers[2].GetProperty("error").GetString());
        Assert.Contains("middle", answers[3].GetProperty("error").GetString());
        Assert.Contains("\"text\"", answers[4].GetProperty("error").GetString());
        // On a machine without user32 and gdi32 the failed call is an answer, not a crash.
        Assert.True(answers[5].TryGetProperty("error", out _));
        // No line in this input can succeed, so every answer must carry an error.
        Assert.All(answers, answer => Assert.True(answer.TryGetProperty("error", out _)));
    }
}
