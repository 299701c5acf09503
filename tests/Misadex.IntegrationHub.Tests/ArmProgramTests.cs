/*
 * Runs the built example arm as a separate dotnet process and checks it end to end. The arm is
 * pointed at the ork through environment variables. The test waits for its first heartbeat, posts
 * a Greeting message and waits for that message's status to read Success. It then sends STATS and
 * EXIT on the arm's console, and checks the captured output and the ork's received messages.
 */
using System.Diagnostics;
using System.Text;

namespace Misadex.IntegrationHub.Tests;

public class ArmProgramTests
{
	/// <summary>
	/// The example arm program, started as an arm service starts it, fetches its configuration, handles a message
	/// posted for it, beats, and answers STATS and EXIT on its console.
	/// </summary>
	[Fact]
	public async Task ArmProgramHandlesItsMessageAndItsConsole()
	{
		var ork = OrkStandIn.Instance;
		var output = new StringBuilder();
		using var arm = Process.Start(new ProcessStartInfo("dotnet")
		{
			ArgumentList = { Path.Combine(OrkStandIn.Root, "examples", "ExampleArm", "bin", OrkStandIn.Configuration, "net10.0", "ExampleArm.dll"), "--arm=program-arm", "--dumpenv" },
			Environment = { ["ARMID"] = "program-arm", ["APIKEY"] = "k1", ["ORCHESTRATOR_API_BASE_URL"] = ork.BaseUrl },
			RedirectStandardInput = true,
			RedirectStandardOutput = true
		})!;
		// Output lines arrive on a thread-pool thread, so each append is locked on the builder,
		// which is only read after the process exits.
		arm.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
		arm.BeginOutputReadLine();

		await OrkStandIn.Until(async () => (await ork.Received("heartbeats", "program-arm")).Count > 0);
		var id = await ork.Post("program-arm", "k1", "greetings", "Greeting", new { Name = "Ada" });
		await OrkStandIn.Until(async () => (await ork.Statuses("program-arm")).GetValueOrDefault(id.ToString()) == "Success");

		arm.StandardInput.WriteLine("STATS");
		arm.StandardInput.WriteLine("EXIT");
		Assert.True(arm.WaitForExit(30000));
		Assert.Equal(0, arm.ExitCode);
		// The parameterless WaitForExit, after the timed one, also waits for the redirected output
		// handlers to finish, so no line is missed when the text is read.
		arm.WaitForExit();
		var printed = output.ToString();
		Assert.Contains("Key: ARMID, Value: program-arm", printed);
		Assert.Contains("Greeted 1 times", printed);
		Assert.Contains(await ork.Received("messages", "program-arm"), m => m["topic"]!.GetValue<string>() == "replies");
	}
}
